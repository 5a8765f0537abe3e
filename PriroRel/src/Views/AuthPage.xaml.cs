/*
 * Signs the user in or registers them through a MainViewModel passed as the navigation parameter.
 * Arriving at the page subscribes to the view model's PropertyChanged. Changes to the error
 * message or loading flag are queued onto the page's dispatcher to refresh the error bar, submit
 * button and loading ring. Submitting, by button or by Enter in the password box, calls
 * RegisterAsync or LoginAsync depending on a mode flag. The mode toggle switches that flag and the
 * texts. Leaving the page unsubscribes, clears the password and drops the view model.
 */
using System;
using System.ComponentModel;
using PriroRel.Helpers;
using PriroRel.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace PriroRel.Views;

public sealed partial class AuthPage : Page
{
    /// <summary>
    /// Null when the navigation parameter was not a MainViewModel, in which case UpdateUi and
    /// OnSubmit return without doing anything.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// False means login mode. Only OnToggleMode flips it, and OnSubmit reads it to pick the view
    /// model call.
    /// </summary>
    private bool _isRegister;

    public AuthPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The as cast gives null for any other parameter type instead of throwing.
        _vm = e.Parameter as MainViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnViewModelChanged;
        }
        // Initial refresh, so state that was already set before subscribing is shown.
        UpdateUi();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnViewModelChanged;
        }
        // The typed password is not kept once the page is left.
        PasswordBox.Password = "";
        _vm = null;
        base.OnNavigatedFrom(e);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(MainViewModel.ErrorMessage) or nameof(MainViewModel.IsLoading))
        {
            // The refresh is deferred through the page's DispatcherQueue rather than run inside
            // the event handler. Other property names are ignored.
            DispatcherQueue.TryEnqueue(UpdateUi);
        }
    }

    private void UpdateUi()
    {
        if (_vm == null) return;
        ErrorBar.IsOpen = !string.IsNullOrEmpty(_vm.ErrorMessage);
        ErrorBar.Message = _vm.ErrorMessage ?? "";
        SubmitButton.IsEnabled = !_vm.IsLoading;
        LoadingRing.IsActive = _vm.IsLoading;
        LoadingRing.Visibility = _vm.IsLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var email = EmailBox.Text ?? "";
        var password = PasswordBox.Password ?? "";
        if (_isRegister)
        {
            await _vm.RegisterAsync(email, password);
        }
        else
        {
            await _vm.LoginAsync(email, password);
        }
        // Refreshes once more after the call completes, so the controls match the final state even
        // if no matching PropertyChanged arrived.
        UpdateUi();
    }

    private void OnPasswordRevealChanged(object sender, RoutedEventArgs e)
    {
        var reveal = PasswordRevealButton.IsChecked == true;
        PasswordBox.PasswordRevealMode = reveal
            ? PasswordRevealMode.Visible
            : PasswordRevealMode.Hidden;
        PasswordRevealIcon.Glyph = reveal ? "\uED1A" : "\uE890";
        ToolTipService.SetToolTip(PasswordRevealButton, reveal ? "Скрыть пароль" : "Показать пароль");
        PasswordBox.Focus(FocusState.Programmatic);
    }

    private void OnPasswordKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Marks Enter as handled, then submits directly with SubmitButton as the sender. Because
        // OnSubmit is async void, it is not awaited here.
        e.Handled = true;
        OnSubmit(SubmitButton, new RoutedEventArgs());
    }

    private void OnToggleMode(object sender, RoutedEventArgs e)
    {
        _isRegister = !_isRegister;
        ModeTitle.Text = _isRegister ? "Регистрация" : "Вход";
        ModeSubtitle.Text = _isRegister
            ? "Создайте аккаунт для сервиса NightLumen"
            : "Аккаунт только для сервиса NightLumen";
        SubmitButton.Content = _isRegister ? "Зарегистрироваться" : "Войти";
        ToggleModeButton.Content = _isRegister ? "Уже есть аккаунт? Войти" : "Нет аккаунта? Зарегистрироваться";
        // Clears messages left over from the previous mode before the refresh.
        _vm?.ClearMessages();
        UpdateUi();
    }

    private void OnBackToProfiles(object sender, RoutedEventArgs e)
    {
        _vm?.ShowHome();
    }

    private void OnAuthSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skips layout while the named elements are not yet available.
        if (AuthIntro is null) return;
        // Below 820 px the intro column collapses and the form fills the width.
        var narrow = e.NewSize.Width < 820;
        AuthLayout.ColumnSpacing = narrow ? 0 : 32;
        AuthIntro.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        AuthIntroColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        AuthForm.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        AuthForm.MaxWidth = 400;
        // In narrow mode the form width is clamped to 180–400. For example, 600 gives min(400,
        // 544) = 400, 300 gives 244, and 200 gives max(180, 144) = 180. In wide mode NaN leaves
        // the width to the fixed 400 px column.
        AuthForm.Width = narrow ? Math.Min(400, Math.Max(180, e.NewSize.Width - 56)) : double.NaN;
        AuthLayout.ColumnDefinitions[1].Width = narrow
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(400);
    }
}
