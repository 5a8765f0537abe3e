/*
 * Code-behind for the main workspace page: it turns a MainViewModel, received as the navigation
 * parameter, into a sidebar-driven page with four sections, a server list, a connect button,
 * account details and a device list. View-model PropertyChanged events are sorted into three
 * groups and queued to the UI thread, where they run RefreshUi, RefreshDashboard or
 * RefreshDevices. RefreshUi is the main sync point: it copies view-model state into controls,
 * rebuilds or rebinds the server list, and ends by refreshing the dashboard. Click handlers await
 * a view-model call and then usually call RefreshUi so enabled states and labels catch up. Window
 * width drives two responsive layouts, and a debounce timer batches server-search keystrokes.
 */
using System.Globalization;
using PriroRel.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PriroRel.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Search text as typed; it is trimmed only when the filter runs, and a blank value shows every
    /// server.
    /// </summary>
    private string _serverQuery = "";
    /// <summary>
    /// Sort key taken from the sort combo's item Tag; any value other than "country", "name" or
    /// "protocol" falls back to latency order.
    /// </summary>
    private string _serverSort = "latency";
    private MainViewModel? _vm;
    /// <summary>
    /// Signature of the last server list drawn (sort, query and visible ids). When it matches, the
    /// existing cards are rebound instead of being rebuilt; null forces a rebuild.
    /// </summary>
    private string? _lastServerListKey;
    /// <summary>
    /// One-shot timer that waits until typing pauses before refiltering servers; it is created from
    /// the page's DispatcherQueue, so Tick runs on the UI thread.
    /// </summary>
    private DispatcherQueueTimer? _serverSearchDebounce;
    /// <summary>
    /// True while RefreshUi writes the pickers' selections itself, so OnProfileChanged and
    /// OnCoreChanged ignore those programmatic changes instead of sending them back to the view
    /// model.
    /// </summary>
    private bool _syncingProfiles;
    private Storyboard? _tabSheen;
    private Storyboard? _sectionEntrance;
    /// <summary>
    /// Status for which the pulse animation was last set. It starts as null, so the first RefreshUi
    /// always decides whether the dot should pulse.
    /// </summary>
    private PriroRel.Core.Api.VpnStatus? _animatedStatus;

    public HomePage()
    {
        InitializeComponent();
        _serverSearchDebounce = DispatcherQueue.CreateTimer();
        // Restarting the timer on each keystroke (see OnServerSearchChanged) means one refresh
        // runs 180 ms after the last key, not once per character.
        _serverSearchDebounce.Interval = TimeSpan.FromMilliseconds(180);
        _serverSearchDebounce.IsRepeating = false;
        _serverSearchDebounce.Tick += (_, _) => RefreshServerList();
        // A view model can already be connected when the page loads, so the pulse has to start
        // here as well as on later status changes.
        Loaded += (_, _) => { _tabSheen = Helpers.WorkspaceMotion.CheckedTabSheen(); Helpers.WorkspaceMotion.Breathe(BrandMark); if (_vm?.VpnStatus == Core.Api.VpnStatus.Connected) Helpers.WorkspaceMotion.Pulse(ConnectedPulseDot); };
        Unloaded += (_, _) => { _tabSheen?.Stop(); _sectionEntrance?.Stop(); Helpers.WorkspaceMotion.Stop(BrandMark); Helpers.WorkspaceMotion.Stop(ConnectedPulseDot); };
        // Each button gets small scale changes for hover and press. Exit, release and cancel all
        // return it to 1, so a pointer that leaves mid-press does not leave the button shrunk.
        foreach (var button in new FrameworkElement[] { ConnectButton, ImportProfileButton, QuickImportProfileButton })
        {
            button.PointerEntered += (_, _) => Helpers.WorkspaceMotion.Scale(button, 1.015f);
            button.PointerExited += (_, _) => Helpers.WorkspaceMotion.Scale(button, 1);
            button.PointerPressed += (_, _) => Helpers.WorkspaceMotion.Scale(button, .975f);
            button.PointerReleased += (_, _) => Helpers.WorkspaceMotion.Scale(button, 1);
            button.PointerCanceled += (_, _) => Helpers.WorkspaceMotion.Scale(button, 1);
        }
        // Start on the overview so exactly one view and its nav button are active before any
        // navigation event arrives.
        ShowSection("overview");
    }

    private void OnSectionSelected(object sender, RoutedEventArgs e)
    {
        // Nav buttons carry their section name in Tag; a sender without a string Tag is ignored.
        if (sender is FrameworkElement { Tag: string section }) ShowSection(section);
    }

    /// <summary>
    /// Section names in use are "overview", "profiles", "settings" and "account". Views and nav
    /// toggles are set from the same comparison, so the visible view and the checked tab stay in
    /// step.
    /// </summary>
    private void ShowSection(string section)
    {
        // Stop the previous entrance so two sections never animate at once when the user switches
        // quickly.
        _sectionEntrance?.Stop();
        OverviewView.Visibility = section == "overview" ? Visibility.Visible : Visibility.Collapsed;
        ProfilesView.Visibility = section == "profiles" ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = section == "settings" ? Visibility.Visible : Visibility.Collapsed;
        AccountView.Visibility = section == "account" ? Visibility.Visible : Visibility.Collapsed;
        ConnectNavButton.IsChecked = section == "overview";
        ProfilesNavButton.IsChecked = section == "profiles";
        SettingsNavButton.IsChecked = section == "settings";
        AccountNavButton.IsChecked = section == "account";
        var (title, subtitle) = section switch
        {
            "profiles" => ("Профили", "Свои конфиги и подписки. Никакой обязательной регистрации."),
            "settings" => ("Настройки", "Оформление, маршруты и обновления приложения."),
            "account" => ("NightLumen", "Аккаунт сервиса отдельно от личных профилей."),
            _ => ("Подключение", "Ваше соединение под контролем."),
        };
        SectionTitleText.Text = title;
        SectionSubtitleText.Text = subtitle;
        var target = section switch
        {
            "profiles" => ProfilesView,
            "settings" => SettingsView,
            "account" => AccountView,
            _ => OverviewView,
        };
        // Keep the storyboard so the next switch or Unloaded can stop it.
        _sectionEntrance = Helpers.WorkspaceMotion.Enter(target);
    }

    /// <summary>
    /// Two layouts split at 900 px: below it the sidebar shrinks from 176 to 64 px and only icons
    /// remain. For example, 850 px collapses the brand words, nav labels and footer.
    /// </summary>
    private void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can arrive before the named elements exist; the null check skips layout
        // until they do.
        if (BrandWords is null) return;
        var compact = e.NewSize.Width < 900;
        SidebarColumn.Width = new GridLength(compact ? 64 : 176);
        foreach (var element in new FrameworkElement[] { BrandWords, ConnectNavLabel, ProfilesNavLabel, SettingsNavLabel, AccountNavLabel, SidebarFooter })
            element.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Adapts the dashboard to the content width. Below 730 px the server card moves under the left
    /// column and the right column drops to zero width. Below 740 px the profile selector moves to
    /// a second header row. Below 540 px the profile actions stack vertically, and below 420 px the
    /// core badge is hidden.
    /// </summary>
    private void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ServerCard is null) return;
        var narrow = e.NewSize.Width < 730;
        DashboardGrid.ColumnSpacing = narrow ? 0 : 16;
        DashboardLeftColumn.Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
        DashboardRightColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(ServerCard, narrow ? 0 : 1);
        Grid.SetRow(ServerCard, narrow ? 1 : 0);
        // In the wide layout the card follows the height minus 100, clamped: a 700 px height gives
        // 600, capped at 516, and 400 gives 300, raised to 340. The narrow layout uses a fixed
        // 400.
        ServerCard.Height = narrow ? 400 : Math.Clamp(e.NewSize.Height - 100, 340, 516);
        HeaderCoreBadge.Visibility = e.NewSize.Width < 420 ? Visibility.Collapsed : Visibility.Visible;
        ProfileActionsPanel.Orientation = e.NewSize.Width < 540 ? Orientation.Vertical : Orientation.Horizontal;

        var narrowHeader = e.NewSize.Width < 740;
        HeaderProfileColumn.Width = narrowHeader ? new GridLength(0) : new GridLength(330);
        // With the header column at zero width, the selector is placed at column 0 of row 1 and
        // spans two columns so it keeps usable width.
        Grid.SetColumn(MainProfileSelector, narrowHeader ? 0 : 1);
        Grid.SetRow(MainProfileSelector, narrowHeader ? 1 : 0);
        Grid.SetColumnSpan(MainProfileSelector, narrowHeader ? 2 : 1);
        Grid.SetRow(HeaderCoreBadge, narrowHeader ? 1 : 0);
        Grid.SetColumnSpan(HeaderTitles, narrowHeader ? 3 : 1);
    }

    /// <summary>
    /// Closing the bar clears both messages in the view model, so the next RefreshUi does not
    /// reopen it.
    /// </summary>
    private void OnMessageClosed(InfoBar sender, InfoBarClosedEventArgs args) => _vm?.ClearMessages();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The page works only with a MainViewModel parameter; with anything else, _vm stays null
        // and every handler below returns early.
        _vm = e.Parameter as MainViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnViewModelChanged;
            UpdaterCard.ViewModel = _vm;
            // All three refreshes run once here because PropertyChanged reports only later
            // changes, not the state already in place.
            RefreshUi();
            RefreshDashboard();
            RefreshDevices();
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Unsubscribe and drop the reference so a view model that outlives the page stops driving
        // its controls, and the pending debounce cannot refresh a page that has been left.
        if (_vm != null) _vm.PropertyChanged -= OnViewModelChanged;
        _serverSearchDebounce?.Stop();
        _vm = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Routes each change to the narrowest refresh that covers it. Names outside the three lists
    /// cause no refresh here, so a new property the page shows must be added to one of them.
    /// </summary>
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(MainViewModel.VpnStatus) or nameof(MainViewModel.IsLoading)
            or nameof(MainViewModel.Countries) or nameof(MainViewModel.SelectedServerTag) or nameof(MainViewModel.SelectedServerId)
            or nameof(MainViewModel.IsPinging) or nameof(MainViewModel.Profile)
            or nameof(MainViewModel.SelectedProfileId) or nameof(MainViewModel.ProfileChoices)
            or nameof(MainViewModel.CorePreference) or nameof(MainViewModel.IsReconfiguring)
            or nameof(MainViewModel.ErrorMessage) or nameof(MainViewModel.InfoMessage)
            or nameof(MainViewModel.ShowUpgrade) or nameof(MainViewModel.TrafficMode) or nameof(MainViewModel.ShowCorpBadge) or nameof(MainViewModel.IsAuthenticated) or nameof(MainViewModel.AccentHex))
        {
            // The event may be raised off the UI thread; TryEnqueue moves the work onto this
            // page's dispatcher. RefreshUi also runs RefreshDashboard at its end.
            DispatcherQueue.TryEnqueue(RefreshUi);
        }
        else if (args.PropertyName is nameof(MainViewModel.PublicIp) or nameof(MainViewModel.PublicCountry)
            or nameof(MainViewModel.PublicCountryCode)
            or nameof(MainViewModel.IsPublicIpLoading) or nameof(MainViewModel.PublicIpUpdatedLabel)
            or nameof(MainViewModel.DownloadSpeedLabel) or nameof(MainViewModel.UploadSpeedLabel)
            or nameof(MainViewModel.SpeedHistory))
        {
            // IP and speed values change often, so they refresh only the dashboard, not the whole
            // page.
            DispatcherQueue.TryEnqueue(RefreshDashboard);
        }
        else if (args.PropertyName is nameof(MainViewModel.Devices) or nameof(MainViewModel.DevicesError))
        {
            DispatcherQueue.TryEnqueue(RefreshDevices);
        }
    }

    /// <summary>
    /// One row per account device, rebuilt from scratch like the routing panel's process rows.
    /// </summary>
    private void RefreshDevices()
    {
        if (_vm is null) return;
        DevicesPanel.Children.Clear();
        foreach (var device in _vm.Devices) DevicesPanel.Children.Add(CreateDeviceRow(device));
        // The error text is shown only when DevicesError is non-null; the device rows are still
        // drawn alongside it.
        DevicesErrorText.Text = _vm.DevicesError ?? "";
        DevicesErrorText.Visibility = _vm.DevicesError is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds a two-column grid: a star column with model and platform text, and an auto-sized
    /// remove button, so long names are ellipsized rather than pushing the button off the row.
    /// </summary>
    private UIElement CreateDeviceRow(Core.Api.UserDevice device)
    {
        var textPanel = new StackPanel { Spacing = 2 };
        textPanel.Children.Add(new TextBlock
        {
            Text = device.DeviceModel,
            Foreground = (Brush)Application.Current.Resources["TextPrimary"],
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = $"{device.Platform} {device.OsVersion}" + (device.IsCurrent ? " · это устройство" : ""),
            Foreground = (Brush)Application.Current.Resources["TextSecondary"],
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // Tag carries the hwid so one shared handler knows which device the row removes.
        var remove = new Button
        {
            Tag = device.Hwid,
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Content = new FontIcon
            {
                Glyph = "\uE74D",
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["ErrorRed"]
            }
        };
        // Every row shares one handler; the Tag set above identifies the device.
        remove.Click += OnRemoveDevice;
        ToolTipService.SetToolTip(remove, $"Удалить {device.DeviceModel} из аккаунта");

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(remove, 1);
        grid.Children.Add(textPanel);
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// This handler does not rebuild the rows; RefreshDevices runs when the view model reports a
    /// Devices or DevicesError change.
    /// </summary>
    private async void OnRemoveDevice(object sender, RoutedEventArgs e)
    {
        if (_vm is not null && sender is Button { Tag: string hwid }) await _vm.RemoveDeviceAsync(hwid);
    }

    /// <summary>
    /// Copies the whole view-model state into the page. Pickers are synced first under
    /// _syncingProfiles. Then come enabled rules, account and traffic text, the server list, the
    /// selected server, the connect button, status visuals and messages, and finally the dashboard.
    /// </summary>
    private void RefreshUi()
    {
        if (_vm is null) return;
        _syncingProfiles = true;
        ProfilePicker.ItemsSource = _vm.ProfileChoices;
        // No matching id leaves the picker with no selection rather than a wrong one.
        ProfilePicker.SelectedItem = _vm.ProfileChoices.FirstOrDefault(p => p.Id == _vm.SelectedProfileId);
        CorePicker.SelectedItem = CorePicker.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == _vm.CorePreference.ToString());
        _syncingProfiles = false;
        // Profile, core and mode controls are locked while loading, reconfiguring or connecting,
        // so the core is not changed in the middle of a start.
        ProfilePicker.IsEnabled = CorePicker.IsEnabled = HeaderCoreBadge.IsEnabled = SystemProxyModeButton.IsEnabled = TunModeButton.IsEnabled = !_vm.IsLoading && !_vm.IsReconfiguring && _vm.VpnStatus != Core.Api.VpnStatus.Connecting;
        SystemProxyModeButton.IsChecked = _vm.TrafficMode == Core.Vpn.TrafficCaptureMode.SystemProxy;
        TunModeButton.IsChecked = _vm.TrafficMode == Core.Vpn.TrafficCaptureMode.Tun;
        foreach (var item in MainCoreMenu.Items.OfType<ToggleMenuFlyoutItem>())
            item.IsChecked = (string?)item.Tag == _vm.CorePreference.ToString();
        // Profile actions follow the same lock as the picker.
        ImportProfileButton.IsEnabled = QuickImportProfileButton.IsEnabled = UpdateProfileButton.IsEnabled = DeleteProfileButton.IsEnabled = ProfilePicker.IsEnabled;
        DeleteProfileButton.Visibility = _vm.IsPersonalProfile ? Visibility.Visible : Visibility.Collapsed;
        // The logout link and the device card both depend only on being signed in.
        LogoutLink.Visibility = DevicesCard.Visibility = _vm.IsAuthenticated ? Visibility.Visible : Visibility.Collapsed;
        ProfileStatusText.Text = $"{_vm.ProfileStatusLabel} · Ядро: {_vm.CoreLabel}";
        Helpers.CoreAccentTheme.Apply(_vm.AccentHex);
        WorkspaceAtmosphere.SetAccent(_vm.AccentHex);
        SpeedChartControl.Accent = Helpers.CoreAccentTheme.Parse(_vm.AccentHex);
        HeaderCoreText.Text = _vm.MainCoreLabel;
        ToolTipService.SetToolTip(SpeedChartControl, _vm.TrafficMode == Core.Vpn.TrafficCaptureMode.Tun
            ? "Скорость VPN-туннеля"
            : "График скорости доступен в TUN. Системный прокси не использует сетевой адаптер PriroRel.");
        ActiveProfileText.Text = _vm.ActiveProfileName;
        ManagedProfileText.Text = _vm.ActiveProfileName;
        CorpBadge.Visibility = _vm.ShowCorpBadge ? Visibility.Visible : Visibility.Collapsed;

        PlanText.Text = _vm.IsAuthenticated ? (_vm.Profile?.Plan == "premium" ? "Premium" : "Free") : "Без аккаунта";
        EmailText.Text = _vm.Profile?.Email ?? "Вход не обязателен";
        AccountActionButton.Content = _vm.IsAuthenticated ? "Открыть аккаунт" : "Войти в NightLumen";

        var used = _vm.Profile?.TrafficUsedBytes ?? 0;
        // Without a profile the limit defaults to 1, so the division below never divides by zero.
        // A real limit of 0 gives an empty bar.
        var limit = _vm.Profile?.TrafficLimitBytes ?? 1;
        // For example, 2 GiB used of 10 GiB gives 20. Usage past the limit is capped at 100.
        TrafficBar.Value = limit > 0 ? Math.Min(100, used * 100.0 / limit) : 0;
        var usedGb = used / (1024.0 * 1024 * 1024);
        var limitGb = limit / (1024.0 * 1024 * 1024);
        // The traffic line is formatted with the ru-RU culture, so decimals use a comma, e.g.
        // "2,00 / 10,0".
        TrafficText.Text = _vm.IsAuthenticated
            ? string.Format(CultureInfo.GetCultureInfo("ru-RU"), "{0:0.00} / {1:0.0} ГБ · только сервис NightLumen", usedGb, limitGb)
            : "После входа здесь появится лимит вашего тарифа. Он не ограничивает личные профили.";
        TrafficBar.Visibility = _vm.IsAuthenticated ? Visibility.Visible : Visibility.Collapsed;
        UpgradeButton.Visibility = _vm.ShowUpgrade ? Visibility.Visible : Visibility.Collapsed;

        PingingText.Visibility = _vm.IsPinging ? Visibility.Visible : Visibility.Collapsed;
        // The fastest-server button needs at least one server with a TCP-measured ping. It is the
        // same rule RefreshServerList uses to mark the fastest card.
        FastestServerButton.IsEnabled = !_vm.IsPinging && _vm.Countries.SelectMany(c => c.Servers).Any(
            s => s.PingMs.HasValue && s.LatencyKind == Core.Api.ServerLatencyKind.Tcp);
        RefreshServerList();

        // Look the selection up by id first, then by tag, so the header still shows a server when
        // only the tag is set.
        var selected = _vm.Countries.SelectMany(c => c.Servers).FirstOrDefault(s => s.Id == _vm.SelectedServerId)
                       ?? _vm.Countries.SelectMany(c => c.Servers).FirstOrDefault(s => s.Tag == _vm.SelectedServerTag);
        if (selected != null)
        {
            Helpers.FlagImages.Apply(SelectedFlagImage, selected.CountryCode);
            SelectedServerText.Text = $"{selected.ServerName} · {selected.Country} · {selected.DisplayLabel}";
        }
        else
        {
            SelectedFlagImage.Visibility = Visibility.Collapsed;
            SelectedServerText.Text = "Сервер не выбран";
        }

        ConnectButton.IsEnabled = _vm.VpnStatus != Core.Api.VpnStatus.Connecting && !_vm.IsLoading && !_vm.IsReconfiguring;
        // With no servers at all, the connect button becomes an "add profile" action, and
        // OnConnect opens the profiles section instead.
        var addsProfile = !_vm.Countries.SelectMany(c => c.Servers).Any();
        // Servers exist but none is selected and nothing is connected, so there is nothing to
        // connect to. A connected session or a pending proxy cleanup stays disconnectable.
        if (!addsProfile && _vm.SelectedServerTag is null && _vm.VpnStatus != Core.Api.VpnStatus.Connected && !_vm.NeedsProxyCleanup)
            ConnectButton.IsEnabled = false;
        // A pending proxy cleanup takes precedence over every status, so the user can always clear
        // the proxy from this button.
        ConnectActionText.Text = _vm.NeedsProxyCleanup ? "Отключить прокси" : _vm.VpnStatus switch
        {
            Core.Api.VpnStatus.Connected => "Отключить",
            Core.Api.VpnStatus.Connecting => "Подключаем…",
            _ => addsProfile ? "Добавить профиль" : "Подключить",
        };
        ConnectActionIcon.Glyph = addsProfile ? "\uE710" : "\uE7E8";
        // The accessible name follows the visible label, because the button's action changes with
        // state.
        AutomationProperties.SetName(ConnectButton, ConnectActionText.Text);
        ConnectionHintText.Text = _vm.VpnStatus switch
        {
            Core.Api.VpnStatus.Connected when _vm.TrafficMode == Core.Vpn.TrafficCaptureMode.SystemProxy => "Прокси включён для приложений с системными настройками Windows.",
            Core.Api.VpnStatus.Connected => "VPN-туннель активен. Соединение можно отключить здесь.",
            Core.Api.VpnStatus.Connecting => "Запускаем ядро и проверяем соединение.",
            Core.Api.VpnStatus.Error => "Проверьте профиль или попробуйте другой сервер.",
            _ when addsProfile => "Добавьте свой профиль или войдите в NightLumen.",
            _ => "Выберите сервер и подключитесь, когда будете готовы.",
        };
        StatusText.Text = _vm.VpnStatus switch
        {
            Core.Api.VpnStatus.Connected when _vm.TrafficMode == Core.Vpn.TrafficCaptureMode.SystemProxy => "Прокси включён",
            Core.Api.VpnStatus.Connected => "Подключено",
            Core.Api.VpnStatus.Connecting => "Подключение...",
            Core.Api.VpnStatus.Error => "Ошибка подключения",
            _ => "Отключено"
        };
        // The status text is green when connected, red on error and neutral otherwise.
        StatusText.Foreground = _vm.VpnStatus switch
        {
            Core.Api.VpnStatus.Connected => (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SuccessGreen"],
            Core.Api.VpnStatus.Error => (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ErrorRed"],
            _ => (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextPrimary"],
        };
        SidebarStatusText.Text = StatusText.Text;
        SidebarStatusDot.Fill = _vm.VpnStatus == Core.Api.VpnStatus.Connected
            ? (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SuccessGreen"]
            : (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondary"];
        // The spinner is shown whenever connecting, but it only spins when
        // WorkspaceMotion.CanAnimate allows it.
        ConnectionSpinner.IsActive = _vm.VpnStatus == Core.Api.VpnStatus.Connecting && Helpers.WorkspaceMotion.CanAnimate;
        ConnectionSpinner.Visibility = _vm.VpnStatus == Core.Api.VpnStatus.Connecting ? Visibility.Visible : Visibility.Collapsed;
        ConnectedPulseDot.Visibility = _vm.VpnStatus == Core.Api.VpnStatus.Connected ? Visibility.Visible : Visibility.Collapsed;
        // RefreshUi runs for many unrelated properties; restarting the pulse only on a real status
        // change keeps the animation from restarting on each call.
        if (_animatedStatus != _vm.VpnStatus)
        {
            _animatedStatus = _vm.VpnStatus;
            Helpers.WorkspaceMotion.Stop(ConnectedPulseDot);
            if (_vm.VpnStatus == Core.Api.VpnStatus.Connected) Helpers.WorkspaceMotion.Pulse(ConnectedPulseDot);
        }
        ConnectButton.Background = _vm.VpnStatus == Core.Api.VpnStatus.Connecting ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 138, 146, 168)) : (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["LumenGold"];
        // The bar opens for either message. An error wins over an info message for both the text
        // and the severity.
        InfoBar.IsOpen = !string.IsNullOrEmpty(_vm.ErrorMessage) || !string.IsNullOrEmpty(_vm.InfoMessage);
        InfoBar.Message = _vm.ErrorMessage ?? _vm.InfoMessage ?? "";
        InfoBar.Severity = string.IsNullOrEmpty(_vm.ErrorMessage) ? InfoBarSeverity.Informational : InfoBarSeverity.Error;
        RefreshDashboard();
    }

    /// <summary>
    /// Updates the speed chart and the public IP block from the view model; it is called directly
    /// and at the end of RefreshUi.
    /// </summary>
    private void RefreshDashboard()
    {
        if (_vm is null) return;
        SpeedChartControl.Update(_vm.DownloadSpeedLabel, _vm.UploadSpeedLabel, _vm.SpeedHistory);
        // The loading text is shown only when there is no previous IP yet, so a background refresh
        // leaves the last known address visible.
        if (_vm.IsPublicIpLoading && string.IsNullOrEmpty(_vm.PublicIp))
            PublicIpText.Text = "Загрузка…";
        else
            PublicIpText.Text = _vm.PublicIp ?? "—";
        PublicCountryText.Text = _vm.PublicCountry ?? "—";
        // An empty country code hides the flag instead of showing a stale one.
        if (!string.IsNullOrEmpty(_vm.PublicCountryCode))
            Helpers.FlagImages.Apply(PublicFlagImage, _vm.PublicCountryCode);
        else
            PublicFlagImage.Visibility = Visibility.Collapsed;
        PublicIpUpdatedText.Text = _vm.PublicIpUpdatedLabel ?? "Автообновление каждые 5 мин";
    }

    /// <summary>
    /// Flattens all countries' servers, filters by the query, sorts them, updates the empty state
    /// and summary, and then either rebinds the existing cards or rebuilds them.
    /// </summary>
    private void RefreshServerList()
    {
        if (_vm is null) return;
        var allServers = _vm.Countries.SelectMany(country => country.Servers).ToList();
        IEnumerable<Core.Api.ServerOption> filtered = allServers;
        if (!string.IsNullOrWhiteSpace(_serverQuery))
        {
            var query = _serverQuery.Trim();
            // Name and country are matched with the current culture, ignoring case; protocol,
            // route and endpoint labels use ordinal case-insensitive matching.
            filtered = filtered.Where(
                server => server.ServerName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || server.Country.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || server.ProtocolLabel.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || server.RouteLabel.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || server.EndpointLabel.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        filtered = _serverSort switch
        {
            "country" => filtered.OrderBy(server => server.Country).ThenBy(server => server.ServerName).ThenBy(server => server.ProtocolLabel),
            "name" => filtered.OrderBy(server => server.ServerName).ThenBy(server => server.Country).ThenBy(server => server.ProtocolLabel),
            "protocol" => filtered.OrderBy(server => server.ProtocolLabel).ThenBy(server => server.RouteLabel).ThenBy(server => server.Country).ThenBy(server => server.ServerName),
            _ => filtered.OrderBy(server => server.PingMs is null ? server.LatencyKind == Core.Api.ServerLatencyKind.IcmpApproximate ? 3 : 2 : server.LatencyKind == Core.Api.ServerLatencyKind.Tcp ? 0 : 1)
                .ThenBy(server => server.PingMs ?? int.MaxValue).ThenBy(server => server.Country).ThenBy(server => server.ServerName),
        };

        var visibleServers = filtered.ToList();
        ServerToolbar.Visibility = allServers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ServerListScroll.Visibility = visibleServers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyServerState.Visibility = visibleServers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The link is offered only on a fully empty list when the user is not signed in and has no
        // personal profile.
        EmptyNightLumenLink.Visibility = allServers.Count == 0 && !_vm.IsAuthenticated && !_vm.IsPersonalProfile
            ? Visibility.Visible : Visibility.Collapsed;
        EmptyServerTitle.Text = allServers.Count == 0 ? "Добавьте первый профиль" : "Ничего не найдено";
        EmptyServerDescription.Text = allServers.Count == 0
            ? "Своя подписка или конфиг работают без регистрации."
            : "Попробуйте другое название, страну или протокол.";
        EmptyServerAction.Content = allServers.Count == 0 ? "Добавить профиль" : "Сбросить поиск";
        // When signed in or using a personal profile, an empty list means the subscription is
        // empty. The texts set above are replaced with a prompt to refresh, and
        // OnEmptyServerAction refreshes in this case.
        if (allServers.Count == 0 && (_vm.IsAuthenticated || _vm.IsPersonalProfile))
        {
            EmptyServerTitle.Text = "В профиле пока нет серверов";
            EmptyServerDescription.Text = "Обновите подписку или добавьте другой профиль.";
            EmptyServerAction.Content = "Обновить подписку";
        }
        var measuredCount = allServers.Count(server => server.PingMs.HasValue);
        ServerSummaryText.Text = allServers.Count == 0 ? "Нет доступных серверов"
            : !string.IsNullOrWhiteSpace(_serverQuery) ? $"Найдено {visibleServers.Count} из {allServers.Count} серверов"
            : $"{allServers.Count} серверов · {measuredCount} проверено";

        // The fastest server is the lowest TCP ping, tie-broken by country, name and id so the
        // mark is stable between refreshes. It is null when there is no TCP measurement, and then
        // no card is marked.
        var fastestServerId = allServers
            .Where(server => server.PingMs.HasValue && server.LatencyKind == Core.Api.ServerLatencyKind.Tcp)
            .OrderBy(server => server.PingMs)
            .ThenBy(server => server.Country)
            .ThenBy(server => server.ServerName)
            .ThenBy(server => server.Id)
            .Select(server => server.Id)
            .FirstOrDefault();
        // The key covers the sort, the query and the order of visible ids, so any change in
        // membership or order forces a rebuild.
        var key = $"{_serverSort}|{_serverQuery}|{string.Join("|", visibleServers.Select(server => server.Id))}";
        // With the same list, rebinding updates selection, pinging and the fastest mark in place,
        // so ping updates do not recreate every card.
        if (key == _lastServerListKey && ServerPanel.Children.Count == visibleServers.Count)
        {
            for (var index = 0; index < visibleServers.Count; index++)
                if (ServerPanel.Children[index] is CountryGroupCard existing)
                    existing.Bind(visibleServers[index], _vm.SelectedServerId, _vm.IsPinging, string.Equals(visibleServers[index].Id, fastestServerId, StringComparison.Ordinal));
            return;
        }

        // Record the key before rebuilding so the next call with the same list takes the rebind
        // path.
        _lastServerListKey = key;
        ServerPanel.Children.Clear();
        if (visibleServers.Count == 0) return;
        foreach (var server in visibleServers)
        {
            var card = new CountryGroupCard();
            card.Bind(server, _vm.SelectedServerId, _vm.IsPinging, string.Equals(server.Id, fastestServerId, StringComparison.Ordinal));
            // After a selection, RefreshUi updates the header and the cards' selected state.
            card.ServerSelected += async (_, selected) =>
            {
                if (_vm == null) return;
                await _vm.SelectServerAsync(selected.Id);
                RefreshUi();
            };
            ServerPanel.Children.Add(card);
        }
    }

    private void OnServerSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Clearing the key forces the next refresh to rebuild the cards rather than rebind them.
        _serverQuery = ServerSearchBox.Text ?? "";
        _lastServerListKey = null;
        // Stop and Start restart the 180 ms wait on every keystroke; the immediate refresh only
        // runs if the timer is missing.
        if (_serverSearchDebounce is null) RefreshServerList();
        else { _serverSearchDebounce.Stop(); _serverSearchDebounce.Start(); }
    }

    private void OnServerSortChanged(object sender, SelectionChangedEventArgs e)
    {
        // An item without a string Tag keeps the previous sort, but the list is still redrawn.
        if (ServerSortCombo.SelectedItem is ComboBoxItem { Tag: string tag }) _serverSort = tag;
        _lastServerListKey = null;
        RefreshServerList();
    }

    private async void OnSelectFastest(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        await _vm.SelectFastestServerAsync();
        RefreshUi();
    }

    /// <summary>
    /// Toggles the VPN. When there is nothing to connect or clean up and no servers exist, it opens
    /// the profiles section instead, matching the "add profile" label RefreshUi gives the button in
    /// that state.
    /// </summary>
    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        if (!_vm.NeedsProxyCleanup && _vm.VpnStatus != Core.Api.VpnStatus.Connected && !_vm.Countries.SelectMany(c => c.Servers).Any())
        {
            ShowSection("profiles");
            return;
        }
        await _vm.ToggleVpnAsync();
        RefreshUi();
    }

    private async void OnUpgrade(object sender, RoutedEventArgs e)
    {
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Premium",
            Content = "По покупке Premium обращайтесь в Telegram:\n@example_sales",
            PrimaryButtonText = "Написать в Telegram",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
        {
            // The link opens only after the user confirms with the primary button.
            await global::Windows.System.Launcher.LaunchUriAsync(new Uri("https://t.me/example_sales"));
        }
    }

    private async void OnRoutingSettings(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var panel = new RoutingSettingsPanel();
        // The panel gets PickExecutableAsync as a callback, so it can ask this page for a file
        // picker tied to the main window.
        panel.Bind(_vm, PickExecutableAsync);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Маршрутизация",
            Content = panel,
            CloseButtonText = "Готово",
            Resources = { ["ContentDialogMaxWidth"] = 640d },
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns the chosen .exe path, or null when there is no main window or the user cancels.
    /// </summary>
    private async Task<string?> PickExecutableAsync()
    {
        if (App.Current is not App app || app.MainWindowInstance is not { } window) return null;
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.Desktop,
            ViewMode = PickerViewMode.List,
            FileTypeFilter = { ".exe" },
        };
        // A desktop picker needs the owner window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // A personal profile has no service account data, so only the server list is reloaded for
        // it.
        if (!_vm.IsPersonalProfile) await _vm.RefreshProfileAsync();
        await _vm.LoadServersAsync();
        RefreshUi();
    }

    private async void OnRefreshIp(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        await _vm.RefreshPublicIpAsync();
        RefreshDashboard();
    }

    /// <summary>
    /// There is no RefreshUi here; the page updates through the property changes that logout
    /// raises.
    /// </summary>
    private async void OnLogout(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        await _vm.LogoutAsync();
    }

    private async void OnProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by RefreshUi itself are skipped through _syncingProfiles.
        if (_syncingProfiles || _vm is null || ProfilePicker.SelectedItem is not ProfileChoice choice) return;
        await _vm.SelectProfileAsync(choice.Id);
        RefreshUi();
    }

    private async void OnCoreChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingProfiles || _vm is null || CorePicker.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        // A tag that does not parse changes nothing, but RefreshUi still resets the picker to the
        // current preference.
        if (Enum.TryParse<Core.Profiles.VpnCoreKind>(tag, out var core)) await _vm.ChangeCoreAsync(core);
        RefreshUi();
    }

    /// <summary>
    /// Clicking a toggle menu item flips its own check; RefreshUi then sets every item's check from
    /// CorePreference, so only the active core stays checked.
    /// </summary>
    private async void OnMainCoreChoice(object sender, RoutedEventArgs e)
    {
        if (_vm is null || sender is not ToggleMenuFlyoutItem { Tag: string tag }) return;
        if (Enum.TryParse<Core.Profiles.VpnCoreKind>(tag, out var core)) await _vm.ChangeCoreAsync(core);
        RefreshUi();
    }

    /// <summary>
    /// A click also toggles the ToggleButton itself, even unchecking the active mode. RefreshUi
    /// restores both buttons from TrafficMode.
    /// </summary>
    private async void OnTrafficModeChoice(object sender, RoutedEventArgs e)
    {
        if (_vm is null || sender is not ToggleButton { Tag: string tag }) return;
        if (Enum.TryParse<Core.Vpn.TrafficCaptureMode>(tag, out var mode)) await _vm.ChangeTrafficModeAsync(mode);
        RefreshUi();
    }

    private async void OnNightLumen(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // When not signed in, ShowObvaFen is called and no dialog is shown.
        if (!_vm.IsAuthenticated)
        {
            _vm.ShowObvaFen();
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Аккаунт NightLumen",
            Content = $"{_vm.Profile?.Email}\nТариф: {_vm.Profile?.Plan}\nУстройства: {_vm.Profile?.DeviceCount} / {_vm.Profile?.DeviceLimit}\n\nЛичные профили работают независимо от этого аккаунта.",
            PrimaryButtonText = "Серверы NightLumen",
            CloseButtonText = "Закрыть",
        };
        // The primary button switches to the profile with id "obvafen".
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await _vm.SelectProfileAsync("obvafen");
    }

    private async void OnImportProfile(object sender, RoutedEventArgs e)
    {
        if (_vm is null || _vm.IsLoading) return;
        // The text box length is capped with ProfileImport.MaximumBytes, the same constant the
        // file size check below uses.
        var input = new TextBox { Header = "HTTPS-подписка, VPN-ссылка, JSON или YAML", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180, MaxLength = Core.Profiles.ProfileImport.MaximumBytes };
        var name = new TextBox { Header = "Название", Text = "Личный профиль", MaxLength = 80 };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (global::Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ErrorRed"] };
        var pick = new Button { Content = "Выбрать файл .json / .yaml / .txt" };
        pick.Click += async (_, _) =>
        {
            try
            {
                var picker = new FileOpenPicker();
                foreach (var type in new[] { ".json", ".yaml", ".yml", ".txt" }) picker.FileTypeFilter.Add(type);
                // Leaves the dialog unchanged when there is no main window to own the picker.
                if (App.Current is not App app || app.MainWindowInstance is not { } window) return;
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                if (await picker.PickSingleFileAsync() is not { } file) return;
                var properties = await file.GetBasicPropertiesAsync();
                // The size is checked before reading, so an oversized file is never loaded. The
                // IOException is caught below and replaced by the generic message.
                if (properties.Size > Core.Profiles.ProfileImport.MaximumBytes) throw new IOException("Файл превышает 5 МБ.");
                input.Text = await FileIO.ReadTextAsync(file);
                // The file name without its extension becomes the suggested profile name; the user
                // can still edit it.
                name.Text = Path.GetFileNameWithoutExtension(file.Name);
                error.Text = "";
            }
            catch { error.Text = "Не удалось прочитать файл. Проверьте UTF-8 и размер до 5 МБ."; }
        };
        var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
        panel.Children.Add(name);
        panel.Children.Add(input);
        panel.Children.Add(pick);
        panel.Children.Add(error);
        panel.Children.Add(new TextBlock { Text = "Профиль хранится на этом ПК. Ссылка загружается напрямую у указанного провайдера.", TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Добавить личный профиль",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            Resources = { ["ContentDialogMaxWidth"] = 620d },
        };
        // Import runs only on the primary button. RefreshUi runs either way so enabled states
        // match the view model again.
        // The TextBox keeps line breaks as a lone '\r', and the parsers split lines on '\n'.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await _vm.ImportProfileAsync(name.Text, input.Text.ReplaceLineEndings("\n"));
        RefreshUi();
    }

    /// <summary>
    /// Does the action that matches the button label set in RefreshServerList. With a search active
    /// it clears the box; that raises OnServerSearchChanged and redraws the list. Otherwise it
    /// refreshes for signed-in or personal-profile users, or opens the import dialog.
    /// </summary>
    private void OnEmptyServerAction(object sender, RoutedEventArgs e)
    {
        if (_vm is null || _vm.IsLoading) return;
        if (!string.IsNullOrWhiteSpace(_serverQuery))
        {
            ServerSearchBox.Text = "";
            return;
        }
        if (_vm.IsAuthenticated || _vm.IsPersonalProfile)
            OnRefresh(sender, e);
        else
            OnImportProfile(sender, e);
    }

    /// <summary>
    /// Deletion is offered only for personal profiles, and the page updates through view-model
    /// property changes rather than a direct RefreshUi.
    /// </summary>
    private async void OnDeleteProfile(object sender, RoutedEventArgs e)
    {
        if (_vm is null || !_vm.IsPersonalProfile) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Удалить личный профиль?",
            Content = _vm.ActiveProfileName,
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) await _vm.DeletePersonalProfileAsync();
    }
}
