/*
 * A card control that mirrors a view model's app-update state. Assigning ViewModel moves the
 * PropertyChanged subscription to the new instance and redraws at once. Later changes to four
 * update properties are queued onto the control's dispatcher, and Refresh rebuilds every visual
 * from the current state. The button awaits the view model's update action and then redraws.
 * Unloading clears the view model, which detaches the handler and hides the card.
 */
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using PriroRel.ViewModels;

namespace PriroRel.Views;

public sealed partial class AppUpdaterCard : UserControl
{
    private MainViewModel? _viewModel;

    public AppUpdaterCard()
    {
        InitializeComponent();
        // Setting null here goes through the setter, so the handler is removed and Refresh
        // collapses the card.
        Unloaded += (_, _) =>
        {
            ViewModel = null;
        };
    }

    public MainViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            // Reassigning the same instance returns early, so the handler is not subscribed twice.
            if (ReferenceEquals(_viewModel, value))
            {
                return;
            }

            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = value;

            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            Refresh();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these names trigger a redraw. Other values read in Refresh, such as the title and
        // labels, appear on screen only when one of these fires.
        if (e.PropertyName is nameof(MainViewModel.UpdateStage)
            or nameof(MainViewModel.UpdateDownloadPercent)
            or nameof(MainViewModel.UpdateErrorMessage)
            or nameof(MainViewModel.AvailableUpdate))
        {
            // The event may be raised off the UI thread, so Refresh is queued onto the control's
            // dispatcher.
            DispatcherQueue.TryEnqueue(Refresh);
        }
    }

    private void Refresh()
    {
        if (_viewModel is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;

        // Обновляем заголовок в зависимости от состояния
        var isActive = _viewModel.UpdateStage is AppUpdateStage.Checking
            or AppUpdateStage.Downloading
            or AppUpdateStage.Ready
            or AppUpdateStage.Installing
            or AppUpdateStage.Error;

        // Используем Auto ширину чтобы избежать скачков из-за разной длины текста
        Width = double.NaN;

        // Any stage not in the isActive list shows the fixed title instead of the view model's.
        UpdateTitleText.Text = isActive ? _viewModel.AppUpdateTitle : "Обновления";

        // Обновляем метку статуса (показывается только во время активных состояний)
        UpdateStatusText.Text = _viewModel.AppUpdateStatusLabel;
        UpdateStatusText.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;

        UpdateActionText.Text = _viewModel.AppUpdateActionLabel;
        UpdateButton.IsEnabled = _viewModel.IsUpdateActionEnabled;
        UpdateProgressBar.Value = _viewModel.UpdateDownloadPercent;
        UpdateProgressBar.Visibility = _viewModel.UpdateStage == AppUpdateStage.Downloading
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Unlisted stages fall to the gold default, so Checking counts as active but keeps the
        // default glyph and colours.
        var (glyph, foregroundKey, borderColor) = _viewModel.UpdateStage switch
        {
            AppUpdateStage.Ready => ("\uE73E", "SuccessGreen",
                Color.FromArgb(0x66, 0x4A, 0xDE, 0x80)), // #4ADE80
            AppUpdateStage.Installing => ("\uE896", "SuccessGreen",
                Color.FromArgb(0x66, 0x4A, 0xDE, 0x80)), // #4ADE80
            AppUpdateStage.Error => ("\uEA39", "ErrorRed",
                Color.FromArgb(0x66, 0xFF, 0x6B, 0x6B)), // #FF6B6B
            AppUpdateStage.Downloading => ("\uE896", "LumenOrange",
                Color.FromArgb(0x66, 0xFF, 0x8A, 0x3D)), // #FF8A3D
            _ => ("\uE895", "LumenGold",
                Color.FromArgb(0x3D, 0xF5, 0xC5, 0x42)) // #F5C542 с opacity 0.24
        };

        UpdateIcon.Glyph = glyph;
        UpdateIcon.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[foregroundKey];
        CardBorder.BorderBrush = new SolidColorBrush(borderColor);

        // When UpdateErrorMessage is null, the tooltip falls back to the status label.
        ToolTipService.SetToolTip(UpdateButton,
            _viewModel.UpdateErrorMessage ?? _viewModel.AppUpdateStatusLabel);
    }

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        await _viewModel.HandleUpdateActionAsync();
        // Redraws after the action finishes, even if none of the watched properties was raised.
        Refresh();
    }
}
