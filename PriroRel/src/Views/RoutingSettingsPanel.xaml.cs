/*
 * Shows and edits the routing exceptions and the bypass toggle held by a MainViewModel. Nothing
 * happens until Bind is called: Bind subscribes to the view model's property changes and draws
 * once, and unloading or a second Bind drops that subscription. Changes to the watched properties
 * queue Refresh on the UI dispatcher. Each user action calls the view model and then Refresh,
 * which rebuilds the application rows from scratch.
 */
using PriroRel.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.IO;

namespace PriroRel.Views;

public sealed partial class RoutingSettingsPanel : UserControl
{
    /// <summary>
    /// Both stay null until Bind runs, and every handler returns early while they are null.
    /// </summary>
    private MainViewModel? _viewModel;
    private Func<Task<string?>>? _pickExecutable;
    /// <summary>
    /// True only while Refresh sets the toggle from code, so OnRussianSitesToggled ignores the
    /// Toggled event this raises instead of writing the same value back to the view model.
    /// </summary>
    private bool _refreshing;

    public RoutingSettingsPanel()
    {
        InitializeComponent();
        Unloaded += (_, _) => Unbind();
    }

    public void Bind(MainViewModel viewModel, Func<Task<string?>> pickExecutable)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(pickExecutable);

        // Unbinding first means rebinding, to the same or another view model, never leaves a
        // second subscription that would refresh twice per change.
        Unbind();
        _viewModel = viewModel;
        _pickExecutable = pickExecutable;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Refresh();
    }

    private void Unbind()
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = null;
        _pickExecutable = null;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.BypassRussianSites)
            or nameof(MainViewModel.DirectProcessPaths)
            or nameof(MainViewModel.VpnStatus)
            or nameof(MainViewModel.RoutingSettingsError)
            or nameof(MainViewModel.RoutingSettingsStatusLabel))
        {
            // Enqueueing runs Refresh on this control's dispatcher whatever thread raised the
            // event; the returned bool is ignored, so a refused enqueue skips that refresh.
            DispatcherQueue.TryEnqueue(Refresh);
        }
    }

    private void Refresh()
    {
        if (_viewModel is null)
        {
            return;
        }

        _refreshing = true;
        RussianSitesToggle.IsOn = _viewModel.BypassRussianSites;
        _refreshing = false;

        // Every refresh clears and re-adds all rows, so the list follows DirectProcessPaths order,
        // and the old remove buttons are discarded with their rows.
        ApplicationsPanel.Children.Clear();
        if (_viewModel.DirectProcessPaths.Count == 0)
        {
            ApplicationsPanel.Children.Add(new TextBlock
            {
                Text = "Исключений пока нет — все приложения используют VPN.",
                Foreground = (Brush)Application.Current.Resources["TextSecondary"],
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 4, 2, 2)
            });
        }
        else
        {
            foreach (var path in _viewModel.DirectProcessPaths)
            {
                ApplicationsPanel.Children.Add(CreateApplicationRow(path));
            }
        }

        // A whitespace-only error string counts as no error.
        var hasError = !string.IsNullOrWhiteSpace(_viewModel.RoutingSettingsError);
        // An error takes precedence. Otherwise Connected or Connecting shows the pending icon,
        // and any other status shows the success icon.
        var applyPending = !hasError
            && _viewModel.VpnStatus is Core.Api.VpnStatus.Connected or Core.Api.VpnStatus.Connecting;
        ApplyNoticeText.Text = _viewModel.RoutingSettingsStatusLabel;
        // For example, no error with status Connecting gives the pending glyph in LumenGold, while
        // Disconnected gives the success glyph in SuccessGreen.
        ApplyNoticeIcon.Glyph = hasError ? "\uEA39" : applyPending ? "\uE895" : "\uE73E";
        ApplyNoticeIcon.Foreground = hasError
            ? (Brush)Application.Current.Resources["ErrorRed"]
            : applyPending ? (Brush)Application.Current.Resources["LumenGold"] : (Brush)Application.Current.Resources["SuccessGreen"];
    }

    private UIElement CreateApplicationRow(string path)
    {
        // For example, a path ending in tool.exe shows as tool. A path ending in .exe alone yields
        // an empty name here, so the fallback shows .exe.
        var displayName = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = Path.GetFileName(path);
        }

        var textPanel = new StackPanel { Spacing = 2 };
        textPanel.Children.Add(new TextBlock
        {
            Text = displayName,
            Foreground = (Brush)Application.Current.Resources["TextPrimary"],
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = path,
            Foreground = (Brush)Application.Current.Resources["TextSecondary"],
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The Tag carries the full path, which is how OnRemoveApplication knows which entry this
        // button removes.
        var remove = new Button
        {
            Tag = path,
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 107, 107)),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Content = new FontIcon
            {
                Glyph = "\uE74D",
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["ErrorRed"]
            }
        };
        remove.Click += OnRemoveApplication;
        ToolTipService.SetToolTip(remove, $"Убрать {displayName} из исключений");

        var icon = new Border
        {
            Width = 34,
            Height = 34,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(38, 245, 197, 66)),
            CornerRadius = new CornerRadius(9),
            Child = new FontIcon
            {
                Glyph = "\uE7C3",
                FontSize = 14,
                Foreground = (Brush)Application.Current.Resources["LumenGold"]
            }
        };

        // The icon stays in the default column 0 at a fixed 34 width. The star column gives the
        // text the remaining space so long names trim with an ellipsis, and the auto column fits
        // the remove button.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(textPanel, 1);
        Grid.SetColumn(remove, 2);
        grid.Children.Add(icon);
        grid.Children.Add(textPanel);
        grid.Children.Add(remove);

        return new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 26, 31, 46)),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 8, 8, 8),
            Child = grid
        };
    }

    private void OnRussianSitesToggled(object sender, RoutedEventArgs e)
    {
        if (_refreshing || _viewModel is null)
        {
            return;
        }

        // Refresh re-reads the view model, so the toggle and the notice show whatever state the
        // view model ended up in.
        _viewModel.SetBypassRussianSites(RussianSitesToggle.IsOn);
        Refresh();
    }

    private async void OnAddApplication(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || _pickExecutable is null)
        {
            return;
        }

        // A null or blank result from the picker is treated as a cancel and changes nothing.
        var path = await _pickExecutable();
        if (!string.IsNullOrWhiteSpace(path))
        {
            _viewModel.AddDirectProcess(path);
            Refresh();
        }
    }

    private void OnRemoveApplication(object sender, RoutedEventArgs e)
    {
        // The property pattern matches only a Button whose Tag is a string, which is how
        // CreateApplicationRow tags its remove buttons.
        if (_viewModel is not null && sender is Button { Tag: string path })
        {
            _viewModel.RemoveDirectProcess(path);
            Refresh();
        }
    }
}
