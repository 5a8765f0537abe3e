/*
 * Runs the main window's state: sign-in and account data, the server list with background latency
 * and geo lookups, local personal profiles, VPN connect and disconnect, routing overrides, public
 * IP and speed monitoring, and app updates. Async operations write observable properties that
 * bindings read. Work running on pool threads sends its property writes through RunOnUiThread or
 * the dispatcher queue. Server data is guarded by _serverGate and a ping generation counter, so
 * results computed for a replaced list are dropped. Profile switches bump _profileEpoch, so an
 * account subscription fetch that finishes after a switch is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PriroRel.Core;
using PriroRel.Core.Api;
using PriroRel.Core.Profiles;
using PriroRel.Core.Session;
using PriroRel.Core.Subscription;
using PriroRel.Core.Updates;
using PriroRel.Core.Vpn;
using PriroRel.Views;
using Microsoft.UI.Dispatching;
using System.Runtime.InteropServices;

namespace PriroRel.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly PriroRel.Core.Api.LumenApiClient _api = new();
    private readonly AppUpdateDownloader _updateDownloader = new();
    private readonly VpnEngine _vpn;
    private readonly SessionStore _session = new();
    private readonly WindowsVpnSettingsStore _vpnSettingsStore = new();
    /// <summary>
    /// Captured from the thread that constructs the view model. Every later HasThreadAccess check
    /// and TryEnqueue call targets this queue, so property writes from background work land on that
    /// thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Flat server list behind Countries. It is replaced as a whole under _serverGate and never
    /// changed in place. Readers copy it inside the lock and merge ping or geo results into it by
    /// Id.
    /// </summary>
    private System.Collections.Generic.List<ServerOption> _allServers = [];
    private readonly object _serverGate = new();
    /// <summary>
    /// Cancels the current ping and geo loop. StartPingBackground replaces it, and ClearServers,
    /// ApplyServersFromBody and LogoutAsync cancel it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _pingCts;
    private System.Threading.CancellationTokenSource? _monitorCts;
    /// <summary>
    /// Incremented each time the server list is replaced or cleared. A ping, geo or publish step
    /// writes only while its captured value still equals this one.
    /// </summary>
    private int _pingGeneration;
    private readonly PublicIpLookup _publicIpLookup = new();
    private readonly object _publicIpRefreshGate = new();
    private System.Threading.CancellationTokenSource? _publicIpRefreshCts;
    /// <summary>
    /// Paired with _publicIpRefreshCts to tell which IP request is the newest; only that request
    /// may touch the IP fields and the loading flag.
    /// </summary>
    private long _publicIpRefreshGeneration;
    /// <summary>
    /// Download rates in bytes per second for the speed chart, capped at 60 entries. The monitor
    /// loop samples about once a second, so this holds roughly the last minute.
    /// </summary>
    private readonly System.Collections.Generic.List<double> _speedSamples = new(capacity: 60);
    /// <summary>
    /// Counter values from the previous TUN sample. Null means there is no baseline, so the next
    /// sample only records one and shows no rate.
    /// </summary>
    private long? _lastRxBytes;
    private long? _lastTxBytes;
    private System.DateTime _lastSpeedAt = System.DateTime.UtcNow;
    private System.DateTime? _publicIpUpdatedAt;
    /// <summary>
    /// Set when the latest IP lookup failed, so PublicIpUpdatedLabel shows the failure text instead
    /// of a time.
    /// </summary>
    private bool _publicIpRefreshFailed;

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isPinging;

    [ObservableProperty]
    private UserProfile? _profile;

    [ObservableProperty]
    private System.Collections.Generic.List<UserDevice> _devices = [];

    [ObservableProperty]
    private int _deviceLimit = 1;

    [ObservableProperty]
    private string? _devicesError;

    [ObservableProperty]
    private System.Collections.Generic.List<CountryGroup> _countries = [];

    [ObservableProperty]
    private string? _selectedServerTag;

    private string? _selectedServerId;
    /// <summary>
    /// Id of the chosen server. Lookups in this class match this id first and fall back to
    /// SelectedServerTag.
    /// </summary>
    public string? SelectedServerId
    {
        get => _selectedServerId;
        private set => SetProperty(ref _selectedServerId, value);
    }

    [ObservableProperty]
    private string? _subscriptionBody;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _infoMessage;

    [ObservableProperty]
    private VpnStatus _vpnStatus = VpnStatus.Disconnected;

    [ObservableProperty]
    private string? _vpnError;

    [ObservableProperty]
    private string? _publicIp;

    [ObservableProperty]
    private string? _publicCountry;

    [ObservableProperty]
    private string? _publicCountryCode;

    [ObservableProperty]
    private bool _isPublicIpLoading;

    [ObservableProperty]
    private string _downloadSpeedLabel = "0 B/s";

    [ObservableProperty]
    private string _uploadSpeedLabel = "0 B/s";

    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<double> _speedHistory = [];

    [ObservableProperty]
    private bool _bypassRussianSites;

    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<string> _directProcessPaths = [];

    [ObservableProperty]
    private string? _routingSettingsError;

    [ObservableProperty]
    private AppUpdateInfo? _availableUpdate;

    [ObservableProperty]
    private bool _isCheckingForUpdates;

    /// <summary>
    /// Backing fields for the update workflow. Their property setters raise the dependent labels
    /// through NotifyUpdateUiChanged whenever the value actually changes.
    /// </summary>
    private AppUpdateStage _updateStage = AppUpdateStage.Idle;
    private double _updateDownloadPercent;
    private string? _updateErrorMessage;
    private string? _downloadedUpdatePath;

    private readonly LocalProfileStore _profileStore = new();
    /// <summary>
    /// Starts as an empty library: no profiles, no selection, colour by core on, sing-box, TUN.
    /// LoadLocalProfiles replaces it. After that only SaveLibrary assigns it, and only after the
    /// store write has succeeded.
    /// </summary>
    private ProfileLibrary _library = new(
        [],
        null,
        true,
        VpnCoreKind.SingBox,
        TrafficCaptureMode.Tun);
    /// <summary>
    /// Cleared when the stored profiles fail to load. SaveLibrary then refuses every write, which
    /// leaves the unreadable store untouched.
    /// </summary>
    private bool _profileStorageAvailable = true;
    private LocalProfile? _activeLocalProfile;
    /// <summary>
    /// Bumped on every profile import, switch or delete. LoadServersAsync captures it before its
    /// network calls and drops a result that arrives after a switch.
    /// </summary>
    private int _profileEpoch;
    /// <summary>
    /// Each RefreshPersonalProfileAsync call takes a new number, and only the newest call may apply
    /// its fetched body.
    /// </summary>
    private int _personalRefreshGeneration;

    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<ProfileChoice> _profileChoices = [];

    [ObservableProperty]
    private VpnCoreKind _corePreference = VpnCoreKind.SingBox;

    [ObservableProperty]
    private bool _colorByCore = true;

    [ObservableProperty]
    private TrafficCaptureMode _trafficMode = TrafficCaptureMode.Tun;

    [ObservableProperty]
    private bool _isReconfiguring;

    /// <summary>
    /// Raised with a page type; the subscribing view performs the navigation.
    /// </summary>
    public event System.Action<System.Type>? NavigationRequested;

    /// <summary>
    /// Installs the downloaded file at the given path. Exceptions it throws become an update error.
    /// </summary>
    public event System.Func<string, System.Threading.Tasks.Task>? UpdateInstallRequested;

    public MainViewModel()
    {
        // Routing settings are written straight into the backing fields, so no change
        // notifications or partial handlers run before the engine exists.
        var settings = _vpnSettingsStore.Load();
        _bypassRussianSites = settings.BypassRussianSites;
        _directProcessPaths = settings.DirectProcesses;
        _vpn = new VpnEngine(VpnEngine.ResolveResourcesDir(), null);
        // Engine status events are marshalled to the UI thread. An Error status copies the
        // engine's LastError. Disconnected drops the speed baseline and history, so a later
        // connect starts from a fresh sample.
        _vpn.StatusChanged += status =>
        {
            RunOnUiThread(() =>
            {
                VpnStatus = status;
                NotifyProfileUi();
                if (status == VpnStatus.Error)
                {
                    VpnError = _vpn.LastError;
                }
                if (status == VpnStatus.Disconnected)
                {
                    ResetSpeedSamples();
                }
            });
        };
        // Loading profiles in the constructor sets the active profile, core, capture mode and
        // initial server list before any page binds.
        LoadLocalProfiles();
    }

    /// <summary>
    /// RoutingSettingsStatusLabel is computed from VpnStatus and RoutingSettingsError, and
    /// PublicIpUpdatedLabel from IsPublicIpLoading. These generated hooks raise the computed labels
    /// when their inputs change.
    /// </summary>
    partial void OnVpnStatusChanged(VpnStatus value) =>
        OnPropertyChanged(nameof(RoutingSettingsStatusLabel));

    partial void OnIsPublicIpLoadingChanged(bool value) =>
        OnPropertyChanged(nameof(PublicIpUpdatedLabel));

    partial void OnRoutingSettingsErrorChanged(string? value) =>
        OnPropertyChanged(nameof(RoutingSettingsStatusLabel));

    partial void OnAvailableUpdateChanged(AppUpdateInfo? value) =>
        NotifyUpdateUiChanged();

    /// <summary>
    /// The four update labels are derived from UpdateStage, AvailableUpdate, UpdateDownloadPercent
    /// and UpdateErrorMessage, so a change to any of those raises all four.
    /// </summary>
    private void NotifyUpdateUiChanged()
    {
        OnPropertyChanged(nameof(AppUpdateTitle));
        OnPropertyChanged(nameof(AppUpdateStatusLabel));
        OnPropertyChanged(nameof(AppUpdateActionLabel));
        OnPropertyChanged(nameof(IsUpdateActionEnabled));
    }

    public AppUpdateStage UpdateStage
    {
        get => _updateStage;
        private set
        {
            if (SetProperty(ref _updateStage, value)) NotifyUpdateUiChanged();
        }
    }

    public double UpdateDownloadPercent
    {
        get => _updateDownloadPercent;
        private set
        {
            if (SetProperty(ref _updateDownloadPercent, value)) NotifyUpdateUiChanged();
        }
    }

    public string? UpdateErrorMessage
    {
        get => _updateErrorMessage;
        private set
        {
            if (SetProperty(ref _updateErrorMessage, value)) NotifyUpdateUiChanged();
        }
    }

    public string? DownloadedUpdatePath
    {
        get => _downloadedUpdatePath;
        private set => SetProperty(ref _downloadedUpdatePath, value);
    }

    /// <summary>
    /// This is computed, so code that changes Profile, IsAuthenticated or the active profile raises
    /// it explicitly; NotifyProfileUi includes it. A null Profile or Plan also counts as not
    /// premium.
    /// </summary>
    public bool ShowUpgrade =>
        IsAuthenticated && !IsPersonalProfile && Profile?.Plan != "premium";

    public bool ShowCorpBadge => AppConfig.CorpBuild;

    public string AppVersionLabel => "Версия 1.2.0";

    /// <summary>
    /// A save error takes priority. Otherwise the text depends on whether a tunnel is up or
    /// starting, because routing settings are passed to the engine only when a session is built at
    /// connect time.
    /// </summary>
    public string RoutingSettingsStatusLabel =>
        !string.IsNullOrWhiteSpace(RoutingSettingsError)
            ? RoutingSettingsError!
            : VpnStatus is VpnStatus.Connecting or VpnStatus.Connected
                ? "Изменения сохранены. Переподключите VPN, чтобы применить их."
                : "Настройки применятся при следующем подключении.";

    public string AppUpdateTitle => UpdateStage switch
    {
        AppUpdateStage.Checking => "Проверяем обновление",
        AppUpdateStage.Available => "Доступна версия " + AvailableUpdate?.Version,
        AppUpdateStage.Downloading => "Скачиваем " + AvailableUpdate?.Version,
        AppUpdateStage.Ready => "Версия " + AvailableUpdate?.Version + " готова",
        AppUpdateStage.Installing => "Устанавливаем обновление",
        AppUpdateStage.Error => "Не удалось обновиться",
        _ => "Обновления"
    };

    public string AppUpdateStatusLabel => UpdateStage switch
    {
        AppUpdateStage.Checking => "Сейчас установлена 1.2.0",
        AppUpdateStage.Available => "Новая версия найдена",
        AppUpdateStage.Downloading => $"{UpdateDownloadPercent:0}% · можно продолжать работу",
        AppUpdateStage.Ready => "Готово к установке и перезапуску",
        AppUpdateStage.Installing => "PriroRel сейчас перезапустится",
        AppUpdateStage.Current => "Версия 1.2.0 актуальна",
        AppUpdateStage.Error => UpdateErrorMessage ?? "Нажмите, чтобы повторить",
        _ => "PriroRel 1.2.0"
    };

    public string AppUpdateActionLabel => UpdateStage switch
    {
        AppUpdateStage.Checking => "Проверка…",
        AppUpdateStage.Available => "Скачать",
        AppUpdateStage.Downloading => $"{UpdateDownloadPercent:0}%",
        AppUpdateStage.Ready => "Установить",
        AppUpdateStage.Installing => "Запуск…",
        AppUpdateStage.Error => "Повторить",
        _ => "Проверить"
    };

    /// <summary>
    /// Disabled during a check, download or install, matching the early return in
    /// HandleUpdateActionAsync.
    /// </summary>
    public bool IsUpdateActionEnabled => UpdateStage is not
        (AppUpdateStage.Checking or AppUpdateStage.Downloading or AppUpdateStage.Installing);

    /// <summary>
    /// Runs the action inline when already on the UI thread, otherwise queues it. A queued action
    /// runs later, so the caller cannot rely on its effects right after this returns.
    /// </summary>
    private void RunOnUiThread(System.Action action)
    {
        if (_dispatcher.HasThreadAccess)
        {
            action();
        }
        else
        {
            _dispatcher.TryEnqueue(() => action());
        }
    }

    /// <summary>Online monitors while the app is running (not VPN connect).</summary>
    public void StartDashboardMonitors()
    {
        // Cancelling the previous source ends the earlier loop at its next check or delay, before
        // a new loop is started with a fresh source.
        _monitorCts?.Cancel();
        _monitorCts?.Dispose();
        _monitorCts = new System.Threading.CancellationTokenSource();
        _ = System.Threading.Tasks.Task.Run(() => DashboardMonitorLoopAsync(_monitorCts.Token));
    }

    /// <summary>
    /// The newest request wins. Each call links a new source to ct, registers it as current under
    /// the gate and cancels the previous request. Overlapping calls from the monitor tick, connect
    /// and disconnect therefore cannot let an older reply overwrite a newer one.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshPublicIpAsync(
        System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        System.Threading.CancellationTokenSource? previousCts;
        System.Threading.CancellationTokenSource requestCts;
        long generation;
        lock (_publicIpRefreshGate)
        {
            // Swapping the registered source, bumping the generation and setting the loading flag
            // happen under one lock, so a finishing older request sees at once that it is no
            // longer current.
            previousCts = _publicIpRefreshCts;
            requestCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            _publicIpRefreshCts = requestCts;
            generation = ++_publicIpRefreshGeneration;
            IsPublicIpLoading = true;
        }

        try
        {
            // Cancel runs outside the lock because it runs registered callbacks synchronously. The
            // previous source may already have been disposed by its own finally, which raises
            // ObjectDisposedException. AggregateException wraps exceptions thrown by those
            // callbacks.
            previousCts?.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
        }
        catch (System.AggregateException)
        {
        }

        try
        {
            PublicIpInfo? info;
            // While connected, if the engine exposes an HTTP proxy, the lookup goes through it so
            // the shown address is the tunnel's exit. Otherwise the lookup is direct.
            if (_vpn.Status == VpnStatus.Connected &&
                _vpn.ActiveHttpProxy is { } proxy)
            {
                info = await PublicIpLookup.FetchThroughProxyAsync(
                    proxy, requestCts.Token);
            }
            else
            {
                info = await _publicIpLookup.FetchAsync(requestCts.Token);
            }

            // A reply that arrives after this request was cancelled is dropped here rather than
            // applied.
            requestCts.Token.ThrowIfCancellationRequested();

            lock (_publicIpRefreshGate)
            {
                // Only the latest call may write the IP fields: its generation must still be the
                // newest and its source must still be the registered one.
                if (!IsCurrentPublicIpRefresh(generation, requestCts))
                {
                    return;
                }

                // A null result counts as a failure and clears the shown address and country.
                if (info is not null)
                {
                    ApplyPublicIpInfo(info);
                }
                else
                {
                    ApplyPublicIpFailure();
                }
            }
        }
        catch (System.OperationCanceledException)
            when (!ct.IsCancellationRequested && requestCts.IsCancellationRequested)
        {
            // A newer IP request replaced this one. Let the newer request own the UI state.
            return;
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from the caller's own token propagates, so the monitor loop stops
            // instead of recording a failure.
            ct.ThrowIfCancellationRequested();
            throw;
        }
        catch
        {
            // Any other error marks the lookup as failed, but only when this request is still the
            // latest.
            lock (_publicIpRefreshGate)
            {
                if (IsCurrentPublicIpRefresh(generation, requestCts))
                {
                    ApplyPublicIpFailure();
                }
            }
        }
        finally
        {
            lock (_publicIpRefreshGate)
            {
                // Only the latest request clears the slot and the loading flag. An older request
                // leaves both to the newer one, which would otherwise see its loading state reset
                // early.
                if (IsCurrentPublicIpRefresh(generation, requestCts))
                {
                    _publicIpRefreshCts = null;
                    IsPublicIpLoading = false;
                }
            }

            // Each request disposes its own source whether it finished, failed or was replaced.
            requestCts.Dispose();
        }
    }

    private bool IsCurrentPublicIpRefresh(
        long generation,
        System.Threading.CancellationTokenSource requestCts) =>
        generation == _publicIpRefreshGeneration &&
        ReferenceEquals(requestCts, _publicIpRefreshCts);

    /// <summary>
    /// Stores the success time in UTC; PublicIpUpdatedLabel converts it to local time for display.
    /// </summary>
    private void ApplyPublicIpInfo(PublicIpInfo info)
    {
        PublicIp = info.Ip;
        PublicCountry = info.Country;
        PublicCountryCode = info.CountryCode;
        _publicIpUpdatedAt = System.DateTime.UtcNow;
        _publicIpRefreshFailed = false;
        OnPropertyChanged(nameof(PublicIpUpdatedLabel));
    }

    private void ApplyPublicIpFailure()
    {
        PublicIp = null;
        PublicCountry = null;
        PublicCountryCode = null;
        _publicIpUpdatedAt = null;
        _publicIpRefreshFailed = true;
        OnPropertyChanged(nameof(PublicIpUpdatedLabel));
    }

    /// <summary>
    /// Priority order: loading text, then the failure text, then the local HH:mm of the last
    /// success. The label is null before any result.
    /// </summary>
    public string? PublicIpUpdatedLabel =>
        IsPublicIpLoading ? "Обновляем…" :
        _publicIpRefreshFailed ? "Не удалось обновить" :
        _publicIpUpdatedAt is { } updatedAt
            ? $"Обновлено: {updatedAt.ToLocalTime():HH:mm}"
            : null;

    /// <summary>
    /// Runs on a pool thread and ticks about once a second. The public IP is refreshed on the first
    /// tick and then 300 seconds after each refresh completes. Each tick also either samples TUN
    /// throughput or resets the speed display.
    /// </summary>
    private async System.Threading.Tasks.Task DashboardMonitorLoopAsync(System.Threading.CancellationToken ct)
    {
        // MinValue makes the first tick refresh the IP immediately.
        var nextIpRefresh = System.DateTime.MinValue;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (System.DateTime.UtcNow >= nextIpRefresh)
                {
                    // Awaited, so a slow lookup delays that tick's speed sample. The next due time
                    // is counted from when the lookup finished.
                    await RefreshPublicIpOnUiThreadAsync(ct);
                    nextIpRefresh = System.DateTime.UtcNow.AddSeconds(300);
                }

                // TUN interface counters can only describe the whole operating-system
                // traffic. System proxy usually leaves TUN idle, so never present
                // its counters as proxy throughput.
                if (VpnStatus == VpnStatus.Connected &&
                    _vpn.ActiveCaptureMode == TrafficCaptureMode.Tun)
                    SampleSpeed();
                else
                    ResetSpeedOnUiThread();
                // Delay throws OperationCanceledException on cancellation, which ends the loop
                // through the empty catch.
                await System.Threading.Tasks.Task.Delay(1000, ct);
            }
        }
        catch (System.OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// RefreshPublicIpAsync writes bound properties, so it is started on the UI thread. Its
    /// outcome, whether success, cancellation or error, is passed back to the pool-thread loop
    /// through the TaskCompletionSource.
    /// </summary>
    private System.Threading.Tasks.Task RefreshPublicIpOnUiThreadAsync(
        System.Threading.CancellationToken ct)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource();
        _dispatcher.TryEnqueue(async () =>
        {
            // A token cancelled before the queued item runs completes the task as cancelled
            // without starting a lookup.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            try
            {
                await RefreshPublicIpAsync(ct);
                tcs.TrySetResult();
            }
            catch (System.Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Called from the monitor loop's pool thread. A rate is the counter delta divided by the
    /// seconds elapsed. For example, received bytes going from 10,000,000 to 12,500,000 over 1.25 s
    /// gives 2,000,000 B/s. The first sample after a reset only stores a baseline.
    /// </summary>
    private void SampleSpeed()
    {
        var sample = TunTrafficMonitor.SampleBytes();
        // A null sample leaves both the baseline and the display unchanged.
        if (sample is null) return;
        var now = System.DateTime.UtcNow;
        var sec = (now - _lastSpeedAt).TotalSeconds;
        // The baseline is read once, since a disconnect on the UI thread may clear it.
        var lastRx = _lastRxBytes;
        var lastTx = _lastTxBytes;
        // If the clock has not advanced, or the baseline is missing, this tick only refreshes the
        // baseline and computes no rate.
        if (sec <= 0 || lastRx is null || lastTx is null)
        {
            _lastRxBytes = sample.Value.ReceivedBytes;
            _lastTxBytes = sample.Value.SentBytes;
            _lastSpeedAt = now;
            return;
        }

        // A negative delta, such as after the counters restart, is clamped to 0 rather than shown
        // as a negative speed.
        var downBps = System.Math.Max(0, (sample.Value.ReceivedBytes - lastRx.Value) / sec);
        var upBps = System.Math.Max(0, (sample.Value.SentBytes - lastTx.Value) / sec);
        _lastRxBytes = sample.Value.ReceivedBytes;
        _lastTxBytes = sample.Value.SentBytes;
        _lastSpeedAt = now;

        // The baseline is updated on this thread, while the label and chart writes go to the UI
        // thread.
        if (_dispatcher.HasThreadAccess)
            ApplySpeedSample(downBps, upBps);
        else
            _dispatcher.TryEnqueue(() => ApplySpeedSample(downBps, upBps));
    }

    /// <summary>
    /// Keeps a sliding window of the last 60 download rates. For example, the 61st sample pushes
    /// out the oldest one. SpeedHistory gets a new array each time, so the property sees a changed
    /// reference and raises its change event.
    /// </summary>
    private void ApplySpeedSample(double downBps, double upBps)
    {
        DownloadSpeedLabel = TunTrafficMonitor.FormatSpeed(downBps);
        UploadSpeedLabel = TunTrafficMonitor.FormatSpeed(upBps);
        _speedSamples.Add(downBps);
        if (_speedSamples.Count > 60)
            _speedSamples.RemoveAt(0);
        SpeedHistory = _speedSamples.ToArray();
    }

    private void ResetSpeedSamples()
    {
        // Clearing the baseline makes the next SampleSpeed only record counters, so no rate is
        // computed across a disconnect.
        _lastRxBytes = null;
        _lastTxBytes = null;
        _speedSamples.Clear();
        ResetSpeedOnUiThread();
    }

    /// <summary>
    /// Resets the labels and chart on the UI thread. The capture mode and status are read when the
    /// reset actually applies.
    /// </summary>
    private void ResetSpeedOnUiThread()
    {
        void Apply()
        {
            var activeProxy = VpnStatus == VpnStatus.Connected &&
                              _vpn.ActiveCaptureMode == TrafficCaptureMode.SystemProxy;
            // In connected system-proxy mode the labels show a dash, because TUN counters do not
            // describe proxy traffic. Otherwise they show zero.
            DownloadSpeedLabel = activeProxy ? "—" : "0 B/s";
            UploadSpeedLabel = activeProxy ? "—" : "0 B/s";
            SpeedHistory = [];
        }

        if (_dispatcher.HasThreadAccess)
            Apply();
        else
            _dispatcher.TryEnqueue(Apply);
    }

    /// <summary>
    /// Startup sequence: restore a system proxy left by an abnormal exit, start the monitors,
    /// schedule the delayed update check, then load the account and servers if a token is stored.
    /// Exceptions other than Unauthorized from the account calls are not caught here.
    /// </summary>
    public async System.Threading.Tasks.Task BootstrapAsync()
    {
        try
        {
            _vpn.RecoverAbandonedSystemProxy();
        }
        catch
        {
            // A failed recovery only sets the message; startup continues with the monitors and the
            // account load.
            ErrorMessage = "Не удалось восстановить системный прокси после аварийного "
                           + "выхода. Запись восстановления сохранена; повторите запуск "
                           + "или проверьте настройки прокси Windows.";
        }

        StartDashboardMonitors();
        // Started without awaiting, so its 2.5 s delay overlaps the account calls. It is awaited
        // on the no-token path and after the servers load.
        var updateTask = CheckForUpdatesAfterStartupAsync();
        var token = _session.GetToken();
        if (string.IsNullOrEmpty(token))
        {
            await updateTask;
            return;
        }

        try
        {
            var hwid = _session.GetOrCreateHwid();
            Profile = await _api.MeAsync(token, hwid);
            OnPropertyChanged(nameof(ShowUpgrade));
            IsAuthenticated = true;
            // Navigation happens once the profile has loaded, before the servers finish loading.
            NavigationRequested?.Invoke(typeof(HomePage));
            StartDashboardMonitors();
            await LoadServersAsync();
            await updateTask;
        }
        catch (LumenApiException ex) when (ex.Kind == LumenApiErrorKind.Unauthorized)
        {
            // An Unauthorized reply removes the token and both subscription caches, so the app is
            // signed out and will not reuse account data on the next start.
            _session.ClearToken();
            PriroRel.Core.Subscription.SubscriptionBundleCache.Clear();
            SubscriptionCache.Clear();
            IsAuthenticated = false;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Waits 2.5 s, then checks silently, but only if nothing has moved the stage off Idle during
    /// the wait, such as a check the user started.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdatesAfterStartupAsync()
    {
        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(2.5));
        if (UpdateStage == AppUpdateStage.Idle)
        {
            await CheckForUpdatesAsync(showResult: false);
        }
    }

    /// <summary>
    /// Runs inside RunBusyAsync, so any exception ends up in ErrorMessage and IsLoading is cleared.
    /// The token is saved before navigation. The profile loads before the servers because
    /// ApplyServersFromBody filters by Profile.Plan.
    /// </summary>
    public async System.Threading.Tasks.Task LoginAsync(string email, string password)
    {
        await RunBusyAsync(async () =>
        {
            var response = await _api.LoginAsync(new LoginRequest(email.Trim(), password));
            _session.SaveToken(response.AccessToken);
            IsAuthenticated = true;
            NavigationRequested?.Invoke(typeof(HomePage));
            StartDashboardMonitors();
            await RefreshProfileAsync();
            await LoadServersAsync();
        });
    }

    /// <summary>
    /// The password length is checked locally, 8 characters at minimum, before any network call.
    /// The email is trimmed and the password is sent exactly as typed.
    /// </summary>
    public async System.Threading.Tasks.Task RegisterAsync(string email, string password)
    {
        if (password.Length < 8)
        {
            ErrorMessage = "Пароль должен быть не короче 8 символов";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var response = await _api.RegisterAsync(new RegisterRequest(email.Trim(), password));
            _session.SaveToken(response.AccessToken);
            IsAuthenticated = true;
            NavigationRequested?.Invoke(typeof(HomePage));
            StartDashboardMonitors();
            await RefreshProfileAsync();
            await LoadServersAsync();
        });
    }

    /// <summary>
    /// Ignored while a check, download or install is running. A reply counts as an update only when
    /// it says so and has a non-blank url. When an update is found, the download starts at once, so
    /// one call moves Checking, Available, Downloading, then Ready or Error.
    /// </summary>
    public async System.Threading.Tasks.Task CheckForUpdatesAsync(
        bool showResult = false)
    {
        if (IsCheckingForUpdates || UpdateStage is
            AppUpdateStage.Downloading or AppUpdateStage.Installing)
        {
            return;
        }

        IsCheckingForUpdates = true;
        UpdateStage = AppUpdateStage.Checking;
        UpdateErrorMessage = null;
        try
        {
            // The channel name and this build's version code are sent, and the server decides
            // whether a newer build exists.
            const string releaseChannel = "standard";
            var update = await _api.AppUpdateAsync(releaseChannel, AppConfig.VersionCode);
            AvailableUpdate = update.UpdateAvailable && !string.IsNullOrWhiteSpace(update.Url)
                ? update
                : null;
            if (AvailableUpdate is null)
            {
                // With no update, any earlier downloaded path and progress are forgotten and the
                // stage becomes Current.
                DownloadedUpdatePath = null;
                UpdateDownloadPercent = 0;
                UpdateStage = AppUpdateStage.Current;
                return;
            }

            UpdateStage = AppUpdateStage.Available;
            await DownloadAvailableUpdateAsync(showResult);
        }
        catch (System.Exception ex)
        {
            SetUpdateError("Не удалось проверить обновление", ex, showResult);
        }
        finally
        {
            // Raised again because IsCheckingForUpdates is not one of the properties whose setters
            // notify the update labels.
            IsCheckingForUpdates = false;
            NotifyUpdateUiChanged();
        }
    }

    /// <summary>
    /// One button drives the whole update flow. Busy stages do nothing, Ready installs, Available
    /// downloads, and Idle, Current or Error start a new check.
    /// </summary>
    public async System.Threading.Tasks.Task HandleUpdateActionAsync()
    {
        switch (UpdateStage)
        {
            case AppUpdateStage.Checking or AppUpdateStage.Downloading or AppUpdateStage.Installing:
                return;
            case AppUpdateStage.Ready:
                await RequestUpdateInstallationAsync();
                return;
            case AppUpdateStage.Available:
                await DownloadAvailableUpdateAsync(showResult: true);
                return;
            default:
                await CheckForUpdatesAsync(showResult: true);
                return;
        }
    }

    /// <summary>
    /// Works on the AvailableUpdate value read on entry. A download clears the previous path and
    /// error before it begins.
    /// </summary>
    private async System.Threading.Tasks.Task DownloadAvailableUpdateAsync(bool showResult)
    {
        var update = AvailableUpdate;
        if (update is null) return;

        UpdateStage = AppUpdateStage.Downloading;
        UpdateDownloadPercent = 0;
        UpdateErrorMessage = null;
        DownloadedUpdatePath = null;

        // Progress<T> posts to the context captured when it was created, and each report is also
        // routed through RunOnUiThread. A missing percentage shows as 0, and values are clamped to
        // 0 through 100.
        var progress = new System.Progress<AppUpdateDownloadProgress>(download =>
        {
            RunOnUiThread(() =>
            {
                UpdateDownloadPercent = System.Math.Clamp(
                    download.Percentage ?? 0,
                    0,
                    100);
            });
        });

        try
        {
            DownloadedUpdatePath = await _updateDownloader.DownloadAsync(
                update,
                ResolveUpdateDownloadDirectory(),
                progress);
            // Forced to 100 on success, so the label never stops below full after the last
            // progress report.
            UpdateDownloadPercent = 100;
            UpdateStage = AppUpdateStage.Ready;
        }
        catch (System.Exception ex)
        {
            SetUpdateError("Не удалось скачать обновление", ex, showResult);
        }
    }

    private async System.Threading.Tasks.Task RequestUpdateInstallationAsync()
    {
        // The file is checked again just before install. A missing file clears the stored path, so
        // the next action starts over with a new check.
        if (string.IsNullOrWhiteSpace(DownloadedUpdatePath) ||
            !System.IO.File.Exists(DownloadedUpdatePath))
        {
            DownloadedUpdatePath = null;
            SetUpdateError("Файл обновления не найден", null, showResult: true);
            return;
        }

        // Without a subscribed handler the stage becomes Error instead of Installing. After a
        // handler returns normally, the stage stays Installing.
        var installer = UpdateInstallRequested;
        if (installer is null)
        {
            SetUpdateError(
                "Установщик обновления недоступен",
                null,
                showResult: true);
            return;
        }

        UpdateStage = AppUpdateStage.Installing;
        try
        {
            await installer(DownloadedUpdatePath);
        }
        catch (System.Exception ex)
        {
            SetUpdateError("Не удалось запустить установщик", ex, showResult: true);
        }
    }

    private void SetUpdateError(string message, System.Exception? exception, bool showResult)
    {
        // Appends the exception message when there is one, for example the message followed by a
        // colon and the exception text.
        UpdateErrorMessage = exception is null ? message : $"{message}: {exception.Message}";
        UpdateStage = AppUpdateStage.Error;
    }

    private static string ResolveUpdateDownloadDirectory()
    {
        var appData = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
            appData = System.IO.Path.GetTempPath();
        // Updates go into PriroRel\Updates under LocalApplicationData, or under the temp folder
        // when that path is blank.
        return System.IO.Path.Combine(appData, "PriroRel", "Updates");
    }

    /// <summary>
    /// Optimistic update: the property changes first and is reverted if the save fails, so the
    /// toggle always matches what is stored. RoutingSettingsError carries the reason.
    /// </summary>
    public void SetBypassRussianSites(bool enabled)
    {
        if (BypassRussianSites == enabled) return;

        var previous = BypassRussianSites;
        BypassRussianSites = enabled;
        if (!TrySaveVpnSettings())
        {
            BypassRussianSites = previous;
        }
    }

    public bool AddDirectProcess(string executablePath)
    {
        // NormalizeProcesses decides what counts as a duplicate. If the normalized list has the
        // same count as before, the path added nothing and no save happens.
        var paths = WindowsVpnSettingsStore.NormalizeProcesses(DirectProcessPaths.Append(executablePath));
        if (paths.Count == DirectProcessPaths.Count) return false;

        var previous = DirectProcessPaths;
        DirectProcessPaths = paths;
        if (TrySaveVpnSettings()) return true;

        DirectProcessPaths = previous;
        return false;
    }

    public bool RemoveDirectProcess(string executablePath)
    {
        // Paths are compared ignoring case. The method returns false when nothing matched, or when
        // the save fails, in which case the previous list is restored.
        var paths = DirectProcessPaths
            .Where(path => !string.Equals(path, executablePath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (paths.Length == DirectProcessPaths.Count) return false;

        var previous = DirectProcessPaths;
        DirectProcessPaths = paths;
        if (TrySaveVpnSettings()) return true;

        DirectProcessPaths = previous;
        return false;
    }

    /// <summary>
    /// Saves both routing settings together, and the store returns what it actually wrote. Errors
    /// become RoutingSettingsError and a false return, so callers can roll back.
    /// </summary>
    private bool TrySaveVpnSettings()
    {
        try
        {
            var saved = _vpnSettingsStore.Save(new WindowsVpnSettings(
                BypassRussianSites,
                DirectProcessPaths));
            // Keep the visible override list and the persisted, normalized list identical.
            if (!ReferenceEquals(DirectProcessPaths, saved.DirectProcesses))
            {
                DirectProcessPaths = saved.DirectProcesses;
            }
            // A successful save clears any earlier save error shown in RoutingSettingsStatusLabel.
            RoutingSettingsError = null;
            return true;
        }
        catch (System.Exception)
        {
            RoutingSettingsError = "Не удалось сохранить настройки маршрутизации.";
            return false;
        }
    }

    public System.Threading.Tasks.Task ImportProfileAsync(string name,
        string input)
    {
        if (IsLoading || IsReconfiguring || VpnStatus == VpnStatus.Connecting)
            return System.Threading.Tasks.Task.CompletedTask;
        return RunBusyAsync(async () =>
        {
            string? url = input.Trim()
                .StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                ? input.Trim()
                : null;
            string source = url is null
                ? input
                : await PersonalSubscriptionFetcher.FetchAsync(url);
            var profile = ProfileImport.Parse(name, source, url);
            // The record copy appends the profile without changing the current library.
            // SaveLibrary swaps it in only after the store write succeeds.
            var updated = _library with
            {
                Profiles = [.. _library.Profiles, profile]
            };
            SaveLibrary(updated);
            // The profile is saved before the tunnel stops. If stopping fails, the profile stays
            // imported but is not selected, and the error is shown.
            await StopForProfileChangeAsync();
            SaveLibrary(_library with { SelectedProfileId = profile.Id });
            // Bumping the epoch makes any account subscription fetch still in flight discard its
            // result.
            _profileEpoch++;
            _activeLocalProfile = profile;
            CorePreference = profile.Core;
            // Only sing-box profiles are pinged.
            ApplyServersFromBody(
                profile.Body,
                startPing: profile.Format ==
                    ProfileFormat.SingBox);
            RefreshProfileChoices();
        });
    }

    /// <summary>
    /// The reserved id stands for the account service profile, and selecting it while signed out
    /// opens the sign-in page instead. An id missing from the library throws, and RunBusyAsync
    /// shows the error. The tunnel stops before anything is saved.
    /// </summary>
    public System.Threading.Tasks.Task SelectProfileAsync(string id)
    {
        if (IsLoading || IsReconfiguring || VpnStatus == VpnStatus.Connecting || id == SelectedProfileId)
            return System.Threading.Tasks.Task.CompletedTask;
        if (id == "obvafen" && !IsAuthenticated)
        {
            ShowObvaFen();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        return RunBusyAsync(async () =>
        {
            // A null selection means the account profile. Its core comes from the library's
            // NightLumenCore setting.
            var selected = id == "obvafen"
                ? null
                : _library.Profiles
                    .FirstOrDefault(p => p.Id == id) ??
                    throw new System.ArgumentException(
                        "Профиль больше не существует.");
            // The tunnel must be fully stopped before the selection is saved. If it is not, the
            // exception leaves the library and the active profile unchanged.
            await StopForProfileChangeAsync();
            SaveLibrary(_library with { SelectedProfileId = selected?.Id });
            _profileEpoch++;
            _activeLocalProfile = selected;
            CorePreference =
                selected?.Core ?? _library.NightLumenCore;
            // The old list is cleared first, so the previous profile's servers and selection do
            // not stay visible while the account list loads.
            ClearServers();
            if (selected is not null)
                ApplyServersFromBody(
                    selected.Body,
                    startPing: selected.Format ==
                        ProfileFormat.SingBox);
            else
                await LoadServersAsync();
            NotifyProfileUi();
        });
    }

    /// <summary>
    /// Refetches a url-backed personal profile and replaces its stored copy, keeping its id, chosen
    /// core and selected server. A profile without a url is just re-applied from its saved body.
    /// Failures keep the saved profile and only set a message.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshPersonalProfileAsync()
    {
        int generation = ++_personalRefreshGeneration;
        var profile = _activeLocalProfile;
        if (profile is null) return;

        if (profile.SubscriptionUrl is null)
        {
            ApplyServersFromBody(
                profile.Body,
                startPing:
                    profile.Format == ProfileFormat.SingBox);
            return;
        }

        try
        {
            var source =
                await PersonalSubscriptionFetcher.FetchAsync(
                    profile.SubscriptionUrl);
            // After the fetch, the result is dropped if the user switched profiles or a newer
            // refresh started meanwhile.
            if (_activeLocalProfile?.Id != profile.Id ||
                generation != _personalRefreshGeneration) return;
            var refreshed = ProfileImport.Parse(
                profile.Name,
                source,
                profile.SubscriptionUrl) with
            {
                Id = profile.Id,
                Core = _activeLocalProfile.Core,
                SelectedServerId =
                    _activeLocalProfile.SelectedServerId
            };
            // The return value is unused. If Resolve throws for the refreshed profile and its
            // core, the catch runs before anything is saved.
            CoreProfileAdapter.Resolve(
                refreshed,
                refreshed.Core);
            if (_activeLocalProfile?.Id != profile.Id) return;
            SaveLibrary(_library with
            {
                Profiles = _library.Profiles
                    .Select(p => p.Id == profile.Id
                        ? refreshed
                        : p)
                    .ToArray()
            });
            // The active profile is replaced only after the library write succeeds, so memory and
            // storage hold the same refreshed copy.
            _activeLocalProfile = refreshed;
            ApplyServersFromBody(
                refreshed.Body,
                startPing: refreshed.Format == ProfileFormat.SingBox);
            NotifyProfileUi();
        }
        catch
        {
            ErrorMessage =
                "Не удалось обновить личную подписку. Сохранённый профиль остаётся доступен.";
        }
    }

    /// <summary>
    /// No-op when the core is unchanged. Otherwise it changes the core and keeps the current
    /// capture mode.
    /// </summary>
    public async System.Threading.Tasks.Task ChangeCoreAsync(
        VpnCoreKind core)
    {
        if (core == CorePreference) return;

        await ChangeConnectionOptionsAsync(
            core,
            TrafficMode);
    }

    /// <summary>
    /// No-op when the mode is unchanged. Otherwise it changes the mode and keeps the current core.
    /// </summary>
    public async System.Threading.Tasks.Task ChangeTrafficModeAsync(
        TrafficCaptureMode mode)
    {
        if (mode == TrafficMode) return;

        await ChangeConnectionOptionsAsync(
            CorePreference,
            mode);
    }

    /// <summary>
    /// Switches core or capture mode, with rollback. The tunnel is touched only after every check
    /// has passed, and the choice is persisted last. On failure the previous options are restored,
    /// and a tunnel that was up is brought back to them if needed.
    /// </summary>
    private async System.Threading.Tasks.Task ChangeConnectionOptionsAsync(
        VpnCoreKind core,
        TrafficCaptureMode mode)
    {
        if (IsLoading || IsReconfiguring || VpnStatus == VpnStatus.Connecting) return;
        // A leftover system proxy lease has to be cleared by a disconnect first. When the tunnel
        // is connected, this method stops it itself.
        if (NeedsProxyCleanup && VpnStatus != VpnStatus.Connected)
        {
            ErrorMessage =
                "Сначала повторите отключение и восстановите системный прокси.";
            return;
        }

        var previous = CorePreference;
        var previousMode = TrafficMode;
        var wasConnected = VpnStatus == VpnStatus.Connected;
        // These two flags block profile import and selection, server selection and nested option
        // changes until the finally block.
        IsReconfiguring = true;
        IsLoading = true;
        try
        {
            if (!System.Enum.IsDefined(mode))
                throw new System.ArgumentException("Неизвестный режим подключения.");
            if (mode == TrafficCaptureMode.SystemProxy)
            {
                // System-proxy mode has its own rules for the routing overrides. Checking them
                // first means an unsupported combination fails before the tunnel is stopped.
                SystemProxyConfig.ValidateRouting(new TunnelRoutingOptions(
                    BypassRussianSites,
                    DirectProcessPaths));
            }
            var resolved = CoreProfileAdapter.Resolve(
                _activeLocalProfile,
                core,
                SelectedServerTag,
                Countries.SelectMany(c => c.Servers)
                    .FirstOrDefault(s => s.Id == SelectedServerId)
                    ?.SourceKey);
            // The binary check uses the core that Resolve returns for this profile and server, in
            // the bin folder under the resources directory.
            var executable = System.IO.Path.Combine(
                VpnEngine.ResolveResourcesDir(),
                "bin",
                CoreProfileAdapter.Executable(resolved));
            if (!System.IO.File.Exists(executable))
            {
                throw new System.IO.IOException(
                    CoreProfileAdapter.Label(resolved)
                    + " отсутствует в сборке. Исходное подключение не изменено.");
            }
            // Engine validation runs only when a body and a server are selected. With none, the
            // options are simply stored.
            if (SubscriptionBody is not null && SelectedServerTag is not null)
            {
                var server =
                    Countries.SelectMany(c => c.Servers)
                        .FirstOrDefault(
                            s => s.Id == SelectedServerId);
                await _vpn.ValidateSessionAsync(new TunnelSession(
                    SubscriptionBody,
                    SelectedServerTag,
                    ActiveProfileName,
                    ServerSourceKey: server?.SourceKey,
                    RoutingOptions: new TunnelRoutingOptions(
                        BypassRussianSites,
                        DirectProcessPaths),
                    Profile: _activeLocalProfile,
                    Core: core,
                    CaptureMode: mode));
            }
            if (wasConnected) await StopForProfileChangeAsync();
            CorePreference = core;
            TrafficMode = mode;
            if (wasConnected)
            {
                await ConnectVpnAsync();
                // A reconnect that ends in any state other than Connected counts as a failure and
                // triggers the rollback.
                if (VpnStatus != VpnStatus.Connected)
                    throw new System.IO.IOException(
                        "Новые параметры подключения не запустились.");
            }
            PersistCoreChoice(core, mode);
        }
        catch (System.Exception ex)
        {
            CorePreference = previous;
            TrafficMode = previousMode;
            if (wasConnected)
            {
                // Compares the running tunnel with what the previous options resolve to. A
                // reconnect happens only when the tunnel is down or differs, so a failure before
                // the stop leaves the connection alone.
                var restoredPrimary =
                    CoreProfileAdapter.Resolve(
                        _activeLocalProfile,
                        previous,
                        SelectedServerTag,
                        Countries.SelectMany(c => c.Servers)
                            .FirstOrDefault(
                                s => s.Id == SelectedServerId)
                            ?.SourceKey);
                if (VpnStatus != VpnStatus.Connected ||
                    _vpn.ActiveCore != restoredPrimary ||
                    _vpn.ActiveCaptureMode != previousMode)
                {
                    await DisconnectVpnAsync();
                    await ConnectVpnAsync();
                }
            }
            // The suffix is added only when the tunnel was up before and is connected again after
            // the rollback.
            ErrorMessage = ex.Message + (wasConnected && VpnStatus == VpnStatus.Connected
                ? " Прежнее подключение восстановлено." : "");
        }
        finally
        {
            IsLoading = false;
            IsReconfiguring = false;
        }
        // Runs after the finally block, so labels such as CoreLabel and AccentHex show the final
        // or restored options.
        NotifyProfileUi();
    }

    /// <summary>
    /// For the account profile, core and mode are stored at library level. A personal profile keeps
    /// its own core, while the capture mode is always library-wide.
    /// </summary>
    private void PersistCoreChoice(
        VpnCoreKind core,
        TrafficCaptureMode mode)
    {
        if (_activeLocalProfile is null)
        {
            SaveLibrary(_library with
            {
                NightLumenCore = core,
                CaptureMode = mode
            });
            return;
        }

        var updatedProfile = _activeLocalProfile with { Core = core };
        SaveLibrary(_library with
        {
            Profiles = _library.Profiles
                .Select(p => p.Id == updatedProfile.Id
                    ? updatedProfile : p)
                .ToArray(),
            CaptureMode = mode
        });
        _activeLocalProfile = updatedProfile;
    }

    public void SetColorByCore(bool enabled)
    {
        try
        {
            // The property changes only after the write succeeds. A failed write shows the error
            // and leaves the colouring as it was.
            SaveLibrary(_library with { ColorByCore = enabled });
            ColorByCore = enabled; NotifyProfileUi();
        }
        catch (System.Exception ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>
    /// Deletes the active personal profile and selects the first remaining one, or the account
    /// profile when none remain. The tunnel stops first, and a failed stop aborts before the
    /// library changes. The next profile's servers are shown without pinging. When signed out with
    /// no profiles left, the list stays empty.
    /// </summary>
    public System.Threading.Tasks.Task DeletePersonalProfileAsync()
    {
        if (_activeLocalProfile is null || IsLoading || IsReconfiguring)
            return System.Threading.Tasks.Task.CompletedTask;
        // The id is captured before the busy block runs and used to filter the library.
        var removed = _activeLocalProfile.Id;
        return RunBusyAsync(async () =>
        {
            await StopForProfileChangeAsync();
            var remaining = _library.Profiles
                .Where(p => p.Id != removed).ToArray();
            SaveLibrary(_library with
            {
                Profiles = remaining,
                SelectedProfileId = remaining.FirstOrDefault()?.Id
            });
            _profileEpoch++;
            _activeLocalProfile = remaining.FirstOrDefault();
            CorePreference = _activeLocalProfile?.Core
                ?? _library.NightLumenCore;
            ClearServers();
            if (_activeLocalProfile is not null)
                ApplyServersFromBody(
                    _activeLocalProfile.Body,
                    startPing: false);
            else if (IsAuthenticated)
                await LoadServersAsync();
            RefreshProfileChoices();
        });
    }

    private async System.Threading.Tasks.Task StopForProfileChangeAsync()
    {
        // After the disconnect the status is checked. Anything other than Disconnected throws,
        // which aborts the caller before the active profile changes.
        await DisconnectVpnAsync();
        if (VpnStatus != VpnStatus.Disconnected)
        {
            throw new System.IO.IOException(
                "Прежний туннель ещё завершает работу. Активный профиль не изменён; повторите после восстановления маршрутов.");
        }
    }

    /// <summary>
    /// A load failure keeps the built-in empty library and blocks later saves. A stored capture
    /// mode outside the enum falls back to TUN. A selected id that matches no profile leaves the
    /// account profile active.
    /// </summary>
    private void LoadLocalProfiles()
    {
        try
        {
            _library = _profileStore.Load();
        }
        catch
        {
            _profileStorageAvailable = false;
            ErrorMessage =
                "Не удалось расшифровать локальные профили. Хранилище не изменено; восстановите его под исходным пользователем Windows.";
        }
        // The backing field is written directly, since no binding exists yet during construction.
        _colorByCore = _library.ColorByCore;
        TrafficMode = Enum.IsDefined(_library.CaptureMode)
            ? _library.CaptureMode
            : TrafficCaptureMode.Tun;
        _activeLocalProfile = _library.Profiles.FirstOrDefault(
            profile => profile.Id == _library.SelectedProfileId);
        CorePreference = _activeLocalProfile?.Core
            ?? _library.NightLumenCore;
        RefreshProfileChoices();
        if (_activeLocalProfile is not null)
        {
            ApplyServersFromBody(
                _activeLocalProfile.Body,
                startPing: true);
        }
    }

    private void RefreshProfileChoices()
    {
        // The reserved account entry comes first, followed by the personal profiles in library
        // order.
        var choices = new System.Collections.Generic.List<ProfileChoice>
        {
            new("obvafen", "ObvaFen VPN")
        };
        choices.AddRange(_library.Profiles.Select(profile =>
            new ProfileChoice(profile.Id, profile.Name)));
        ProfileChoices = choices;
        NotifyProfileUi();
    }

    /// <summary>
    /// These properties are computed from _activeLocalProfile, CorePreference, VpnStatus or the
    /// server selection, so they are raised together whenever any of those change.
    /// </summary>
    private void NotifyProfileUi()
    {
        foreach (var property in new[]
        {
            nameof(IsPersonalProfile),
            nameof(SelectedProfileId),
            nameof(ActiveProfileName),
            nameof(ProfileStatusLabel),
            nameof(CoreLabel),
            nameof(MainCoreLabel),
            nameof(AccentHex),
            nameof(ShowUpgrade)
        })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Writes the store before swapping _library, so a failed write leaves the in-memory library
    /// matching what is stored.
    /// </summary>
    private void SaveLibrary(ProfileLibrary library)
    {
        if (!_profileStorageAvailable)
        {
            throw new System.IO.IOException(
                "Локальное хранилище недоступно; исходные профили сохранены.");
        }
        _profileStore.Save(library);
        _library = library;
    }

    public void ShowObvaFen()
    {
        NavigationRequested?.Invoke(typeof(AuthPage));
    }

    public void ShowHome()
    {
        NavigationRequested?.Invoke(typeof(HomePage));
    }

    /// <summary>
    /// No-op when no token is stored. Any error only sets ErrorMessage. Devices load only after the
    /// profile succeeds.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshProfileAsync()
    {
        var token = _session.GetToken();
        if (token is null) return;
        var hwid = _session.GetOrCreateHwid();
        try
        {
            Profile = await _api.MeAsync(token, hwid);
            OnPropertyChanged(nameof(ShowUpgrade));
            await LoadDevicesAsync();
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// A 404 reply is shown as the device list being temporarily unavailable. Any other failure
    /// gets a general message, and a success clears the error.
    /// </summary>
    public async System.Threading.Tasks.Task LoadDevicesAsync()
    {
        var token = _session.GetToken();
        if (token is null) return;
        var hwid = _session.GetOrCreateHwid();
        try
        {
            var response = await _api.DevicesAsync(token, hwid);
            Devices = response.Devices;
            DeviceLimit = response.DeviceLimit;
            DevicesError = null;
        }
        catch (LumenApiException ex) when (ex.StatusCode == 404)
        {
            DevicesError = "Сервер ещё не обновлён — список устройств временно недоступен";
        }
        catch
        {
            DevicesError = "Не удалось загрузить устройства";
        }
    }

    /// <summary>
    /// Sends both the current device id and the one to remove. The reply's list and limit replace
    /// the shown ones, and IsLoading covers the call.
    /// </summary>
    public async System.Threading.Tasks.Task RemoveDeviceAsync(string hwid)
    {
        var token = _session.GetToken();
        if (token is null) return;
        var current = _session.GetOrCreateHwid();
        IsLoading = true;
        try
        {
            var response = await _api.RemoveDeviceAsync(token, current, hwid);
            Devices = response.Devices;
            DeviceLimit = response.DeviceLimit;
            InfoMessage = "Устройство удалено";
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Personal profiles go to RefreshPersonalProfileAsync. For the account, a fresh and valid
    /// cached bundle is shown at once, then the subscription url is fetched and the bundle
    /// downloaded. A result that arrives after a profile switch is dropped.
    /// </summary>
    public async System.Threading.Tasks.Task LoadServersAsync()
    {
        if (IsPersonalProfile)
        {
            await RefreshPersonalProfileAsync();
            return;
        }

        int epoch = _profileEpoch;
        var token = _session.GetToken();
        if (token is null)
            return;
        var hwid = _session.GetOrCreateHwid();

        // A cached bundle is shown only when it is both fresh and structurally valid. Otherwise
        // the list stays as it is until the network reply arrives.
        var cached = SubscriptionBundleCache.Load();
        var cachedUsable = cached is not null
            && SubscriptionHealth.IsFresh(cached)
            && SubscriptionHealth.TryValidate(
                cached.ConfigBody,
                out _);
        if (cachedUsable && cached is not null)
        {
            ApplyServersFromBody(cached.ConfigBody, startPing: true);
        }

        try
        {
            var response = await _api.SubscriptionAsync(token);
            var bundle = await new SubscriptionFetcher(hwid)
                .FetchBundleAsync(response.SubscriptionUrl);
            if (epoch != _profileEpoch) return;
            // A new bundle that fails validation clears the cache and the list and shows the
            // reason. The older cached list is not kept in that case.
            if (!SubscriptionHealth.TryValidate(
                    bundle.ConfigBody,
                    out var structureError))
            {
                SubscriptionBundleCache.Clear();
                ClearServers();
                ErrorMessage = structureError;
                return;
            }

            SubscriptionBundleCache.Save(
                bundle.ConfigBody,
                response.SubscriptionUrl);
            ApplyServersFromBody(bundle.ConfigBody, startPing: true);
        }
        catch (System.Exception ex)
        {
            // On a network error the cached list stays if it was usable. Otherwise the cache and
            // list are cleared.
            if (epoch != _profileEpoch) return;
            ErrorMessage = ex.Message;
            if (!cachedUsable)
            {
                SubscriptionBundleCache.Clear();
                ClearServers();
                IsPinging = false;
            }
        }
    }

    /// <summary>
    /// Bumps the ping generation under the lock, so running ping, geo and publish steps stop
    /// writing, then clears the bound properties on the UI thread.
    /// </summary>
    private void ClearServers()
    {
        _pingCts?.Cancel();
        int generation;
        lock (_serverGate)
        {
            generation = System.Threading.Interlocked.Increment(ref _pingGeneration);
            _allServers = [];
        }

        if (_dispatcher.HasThreadAccess)
        {
            lock (_serverGate)
            {
                if (!IsCurrentPingGeneration(generation)) return;
                Countries = [];
                SubscriptionBody = null;
                SelectedServerTag = null;
                SelectedServerId = null;
                IsPinging = false;
            }
        }
        else
        {
            // The queued branch rechecks the generation, so a newer ApplyServersFromBody that ran
            // before this item is not overwritten with an empty list.
            _dispatcher.TryEnqueue(() =>
            {
                lock (_serverGate)
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    Countries = [];
                    SubscriptionBody = null;
                    SelectedServerTag = null;
                    SelectedServerId = null;
                    IsPinging = false;
                }
            });
        }
    }

    /// <summary>
    /// Builds the server list, filters it for the free plan, picks the selection, publishes it and
    /// optionally starts pinging. The new generation turns any pending UI write from an older list
    /// into a no-op.
    /// </summary>
    private void ApplyServersFromBody(string configBody, bool startPing)
    {
        _pingCts?.Cancel();

        // For a personal profile, the servers come from the profile itself and configBody is only
        // stored as SubscriptionBody. For the account, the body is parsed. Countries are then
        // guessed from each server's tag.
        var servers = (_activeLocalProfile is not null
                ? ProfileImport.Servers(_activeLocalProfile)
                : XraySubscriptionParser.ParseServers(configBody))
            .Select(CountryInfo.WithTagGuess)
            .ToList();

        // The free plan sees only servers whose country is in FreeCountryCodes. If none match, the
        // full list is kept rather than showing nothing.
        if (!IsPersonalProfile &&
            string.Equals(Profile?.Plan, "free", System.StringComparison.OrdinalIgnoreCase))
        {
            var freeServers = servers
                .Where(server => FreeCountryCodes.Contains(server.CountryCode))
                .ToList();
            if (freeServers.Count > 0)
            {
                servers = freeServers;
            }
        }

        int generation;
        lock (_serverGate)
        {
            generation = System.Threading.Interlocked.Increment(ref _pingGeneration);
            _allServers = servers;
        }

        var grouped = CountryInfo.GroupServers(servers);
        // The saved id comes from the personal profile, or from the session when that is null. The
        // saved tag is used only for the account profile. For example, a profile with no saved id
        // that matches falls back to the first server.
        var savedId = _activeLocalProfile?.SelectedServerId ?? _session.GetSelectedServerId();
        var saved = IsPersonalProfile
            ? null
            : _session.GetSelectedServerTag();
        var selectedServer = servers.FirstOrDefault(s => s.Id == savedId)
                             ?? servers.FirstOrDefault(s => s.Tag == saved)
                             ?? servers.FirstOrDefault();

        if (_dispatcher.HasThreadAccess)
        {
            lock (_serverGate)
            {
                if (!IsCurrentPingGeneration(generation)) return;
                Countries = grouped;
                SubscriptionBody = configBody;
                SelectedServerTag = selectedServer?.Tag;
                SelectedServerId = selectedServer?.Id;
            }
        }
        else
        {
            _dispatcher.TryEnqueue(() =>
            {
                lock (_serverGate)
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    Countries = grouped;
                    SubscriptionBody = configBody;
                    SelectedServerTag = selectedServer?.Tag;
                    SelectedServerId = selectedServer?.Id;
                }
            });
        }

        // Pinging starts only when requested and there are servers. Otherwise the loop cancelled
        // at the top of this method stays stopped.
        if (startPing && servers.Count > 0)
        {
            StartPingBackground();
        }
    }

    /// <summary>
    /// Replaces the ping loop. The generation is read after ApplyServersFromBody bumped it, so the
    /// loop is tied to the list just published.
    /// </summary>
    private void StartPingBackground()
    {
        _pingCts?.Cancel();
        _pingCts?.Dispose();
        _pingCts = new System.Threading.CancellationTokenSource();
        var ct = _pingCts.Token;
        int generation;
        lock (_serverGate)
        {
            generation = System.Threading.Volatile.Read(ref _pingGeneration);
        }

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await PingLoopAsync(generation, ct);
            }
            catch (System.OperationCanceledException)
            {
            }
        }, ct);
    }

    /// <summary>
    /// Copies the flat list under the lock and groups it outside the lock. It assigns on the UI
    /// thread only if the generation still matches at both points.
    /// </summary>
    private void PublishCountries(int generation)
    {
        System.Collections.Generic.List<ServerOption> ordered;
        lock (_serverGate)
        {
            if (!IsCurrentPingGeneration(generation)) return;
            ordered = [.._allServers];
        }

        var grouped = CountryInfo.GroupServers(ordered);
        if (_dispatcher.HasThreadAccess)
        {
            lock (_serverGate)
            {
                if (!IsCurrentPingGeneration(generation)) return;
                Countries = grouped;
            }
        }
        else
        {
            _dispatcher.TryEnqueue(() =>
            {
                lock (_serverGate)
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    Countries = grouped;
                }
            });
        }
    }

    private bool IsCurrentPingGeneration(int generation) =>
        System.Threading.Volatile.Read(ref _pingGeneration) == generation;

    /// <summary>
    /// Geo lookup and the first latency pass run together, and latency is measured only while no
    /// tunnel is up or starting. After that, latency is remeasured every 2 minutes until cancelled.
    /// Other failures end the loop without a message, and finally clears IsPinging if this loop is
    /// still current.
    /// </summary>
    private async System.Threading.Tasks.Task PingLoopAsync(
        int generation,
        System.Threading.CancellationToken ct)
    {
        try
        {
            // Read on the pool thread when the loop starts. IsPinging is set only when a latency
            // pass will actually run.
            var canMeasureLatency = VpnStatus is not (VpnStatus.Connecting or VpnStatus.Connected);
            if (IsCurrentPingGeneration(generation))
            {
                RunOnUiThread(() =>
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    IsPinging = canMeasureLatency;
                });
            }

            var geoTask = EnrichGeoAsync(generation, ct);
            if (canMeasureLatency)
            {
                await RunParallelPingAsync(generation, ct);
            }
            await geoTask;

            while (!ct.IsCancellationRequested)
            {
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(2), ct);
                if (ct.IsCancellationRequested) break;
                canMeasureLatency = VpnStatus is not (VpnStatus.Connecting or VpnStatus.Connected);
                if (canMeasureLatency)
                {
                    if (IsCurrentPingGeneration(generation))
                    {
                        RunOnUiThread(() =>
                        {
                            if (!IsCurrentPingGeneration(generation)) return;
                            IsPinging = true;
                        });
                    }

                    await RunParallelPingAsync(generation, ct);
                }
            }
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }
        finally
        {
            if (IsCurrentPingGeneration(generation))
            {
                RunOnUiThread(() =>
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    IsPinging = false;
                });
            }
        }
    }

    /// <summary>
    /// Resolves geo data for every server in a snapshot, with at most 8 lookups at once. Each
    /// result is merged by Id into the current list, not the snapshot, so ping results merged
    /// meanwhile are kept. A stale generation discards the result.
    /// </summary>
    private async System.Threading.Tasks.Task EnrichGeoAsync(
        int generation,
        System.Threading.CancellationToken ct)
    {
        var resolver = new ServerGeoResolver();
        using var gate = new System.Threading.SemaphoreSlim(8);
        List<ServerOption> snapshot;
        lock (_serverGate)
            snapshot = [.._allServers];

        await System.Threading.Tasks.Task.WhenAll(snapshot.Select(async server =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var geo = await resolver.ResolveAsync(server.Host, server.Tag, ct);
                var enriched = server with
                {
                    Country = geo.Country,
                    CountryCode = geo.CountryCode,
                    Flag = geo.Flag
                };
                // A lookup that finishes after cancellation is not merged.
                ct.ThrowIfCancellationRequested();
                lock (_serverGate)
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    _allServers = _allServers.Select(s =>
                        s.Id == enriched.Id
                            ? s with
                            {
                                Country = enriched.Country,
                                CountryCode = enriched.CountryCode,
                                Flag = enriched.Flag
                            }
                            : s).ToList();
                }
            }
            finally
            {
                gate.Release();
            }
        }));

        // The grouped countries are republished once after all lookups finish.
        if (IsCurrentPingGeneration(generation))
            PublishCountries(generation);
    }

    /// <summary>
    /// Pings a snapshot, then drops the results if a tunnel came up or started during the pass.
    /// Results are merged by Id, and a duplicate id keeps its first result. Only PingMs and
    /// LatencyKind are copied, so geo data merged meanwhile stays.
    /// </summary>
    private async System.Threading.Tasks.Task RunParallelPingAsync(
        int generation,
        System.Threading.CancellationToken ct)
    {
        List<ServerOption> snapshot;
        lock (_serverGate)
            snapshot = [.._allServers];

        var results = await ServerPinger.PingAllAsync(snapshot, ct);
        ct.ThrowIfCancellationRequested();

        var canMeasureLatency = VpnStatus is not (VpnStatus.Connecting or VpnStatus.Connected);
        if (!canMeasureLatency)
        {
            if (IsCurrentPingGeneration(generation))
            {
                RunOnUiThread(() =>
                {
                    if (!IsCurrentPingGeneration(generation)) return;
                    IsPinging = false;
                });
            }

            return;
        }

        var byId = results
            .GroupBy(s => s.Id, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        lock (_serverGate)
        {
            if (!IsCurrentPingGeneration(generation)) return;
            _allServers = _allServers.Select(server =>
                byId.TryGetValue(server.Id, out var pinged)
                    ? server with { PingMs = pinged.PingMs, LatencyKind = pinged.LatencyKind }
                    : server).ToList();
        }

        PublishCountries(generation);
        if (IsCurrentPingGeneration(generation))
            RunOnUiThread(() =>
            {
                if (!IsCurrentPingGeneration(generation)) return;
                IsPinging = false;
            });
    }

    /// <summary>
    /// Only TCP-measured servers qualify. Ties on ping are broken by country, then server name. For
    /// example, A (TCP, 40 ms), B (ICMP, 20 ms) and C (TCP, 40 ms, earlier country) gives C. With
    /// no candidate, the message says whether pinging is still running, only approximate values
    /// exist, or nothing was measured.
    /// </summary>
    public async System.Threading.Tasks.Task SelectFastestServerAsync()
    {
        var measured = Countries
            .SelectMany(country => country.Servers)
            .Where(server => server.PingMs.HasValue)
            .ToList();
        var fastest = measured
            .Where(server => server.LatencyKind == ServerLatencyKind.Tcp)
            .OrderBy(server => server.PingMs)
            .ThenBy(server => server.Country)
            .ThenBy(server => server.ServerName)
            .FirstOrDefault();
        if (fastest is null)
        {
            InfoMessage = IsPinging
                ? "Проверка задержки ещё идёт. Подождите несколько секунд."
                : measured.Count > 0
                    ? "Есть только приблизительный ICMP-ping UDP-серверов. Выберите такой сервер вручную."
                    : "Нет измеренных серверов. Нажмите «Обновить» и попробуйте снова.";
            return;
        }

        await SelectServerAsync(fastest.Id);
        // SelectServerAsync can return early when busy or when the server is gone, so success is
        // confirmed before the message.
        if (SelectedServerId != fastest.Id) return;
        InfoMessage = $"Выбран самый быстрый сервер: {fastest.ServerName} ({fastest.PingMs} ms).";
    }

    /// <summary>
    /// Matches the argument as an id first, then as a tag. The account profile saves the choice in
    /// the session store, and a personal profile saves it in the library. A connected tunnel is
    /// disconnected, not reconnected, so the new server takes effect on the next connect.
    /// </summary>
    public async System.Threading.Tasks.Task SelectServerAsync(string serverId)
    {
        if (IsLoading || IsReconfiguring || VpnStatus == VpnStatus.Connecting) return;
        var chosen = Countries
            .SelectMany(c => c.Servers)
            .FirstOrDefault(candidate => candidate.Id == serverId)
            ?? Countries.SelectMany(c => c.Servers)
                .FirstOrDefault(candidate => candidate.Tag == serverId);
        if (chosen is null)
        {
            ErrorMessage = "Сервер больше недоступен. Обновите список.";
            return;
        }

        if (_activeLocalProfile is null)
        {
            _session.SaveSelectedServer(chosen.Tag, chosen.Id);
        }
        else
        {
            var updatedProfile = _activeLocalProfile with { SelectedServerId = chosen.Id };
            SaveLibrary(_library with
            {
                Profiles = _library.Profiles.Select(p => p.Id == updatedProfile.Id ? updatedProfile : p).ToArray()
            });
            _activeLocalProfile = updatedProfile;
        }
        SelectedServerTag = chosen.Tag;
        SelectedServerId = chosen.Id;

        if (VpnStatus == VpnStatus.Connected)
        {
            await DisconnectVpnAsync();
        }
    }

    public async System.Threading.Tasks.Task ConnectVpnAsync()
    {
        // With no body or selection, it reloads the list and asks for a server instead of
        // connecting.
        if (string.IsNullOrEmpty(SubscriptionBody) || string.IsNullOrEmpty(SelectedServerTag))
        {
            await LoadServersAsync();
            ErrorMessage = "Выберите сервер";
            return;
        }

        var serverSnapshot = Countries
            .SelectMany(c => c.Servers)
            .FirstOrDefault(s => s.Id == SelectedServerId)
            ?? Countries.SelectMany(c => c.Servers).FirstOrDefault(s => s.Tag == SelectedServerTag);
        // The label combines the server's country and display label, or falls back to the raw tag
        // when the server is not in the list.
        var label = serverSnapshot is not null
            ? $"{serverSnapshot.Country} · {serverSnapshot.DisplayLabel}"
            : SelectedServerTag;

        ErrorMessage = null;
        InfoMessage = null;
        IsLoading = true;
        VpnError = null;
        try
        {
            // The session carries everything the engine needs: body, tag, label, host, source key,
            // routing overrides, personal profile, core and capture mode.
            var session = new TunnelSession(
                SubscriptionBody!,
                SelectedServerTag!,
                label,
                ServerHost: serverSnapshot?.Host,
                ServerSourceKey: serverSnapshot?.SourceKey,
                new TunnelRoutingOptions(BypassRussianSites, DirectProcessPaths),
                _activeLocalProfile,
                CorePreference,
                TrafficMode);
            // Task.Run keeps any synchronous part of ConnectAsync off the UI thread, and the code
            // after the await continues on the UI thread.
            await System.Threading.Tasks.Task.Run(() => _vpn.ConnectAsync(session));

            VpnStatus = _vpn.Status;
            ErrorMessage = null;
            // Started without awaiting, so the shown address switches to the tunnel's exit once
            // the lookup completes.
            RefreshPublicIpAsync();
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
            VpnError = _vpn.LastError;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async System.Threading.Tasks.Task DisconnectVpnAsync()
    {
        // The status is read back after the stop, and an Error status shows the engine's message.
        // The IP is then refreshed so the direct address is shown again.
        await _vpn.DisconnectAsync();
        VpnStatus = _vpn.Status;
        if (VpnStatus == VpnStatus.Error)
        {
            ErrorMessage = _vpn.LastError;
        }
        RefreshPublicIpAsync();
    }

    public async System.Threading.Tasks.Task ToggleVpnAsync()
    {
        // A pending proxy lease also leads to disconnect, so the same button can undo a leftover
        // system proxy.
        if (NeedsProxyCleanup || VpnStatus is VpnStatus.Connected or VpnStatus.Connecting)
        {
            await DisconnectVpnAsync();
            return;
        }

        await ConnectVpnAsync();
    }

    /// <summary>
    /// Clears the token, account data and the bundle cache. With a personal profile active, the
    /// tunnel and server list belong to that profile and stay untouched.
    /// </summary>
    public async System.Threading.Tasks.Task LogoutAsync()
    {
        _session.ClearToken();
        IsAuthenticated = false;
        Profile = null;
        Devices = [];
        PriroRel.Core.Subscription.SubscriptionBundleCache.Clear();

        if (IsPersonalProfile)
        {
            NotifyProfileUi();
            ShowHome();
            return;
        }

        // For the account profile, the ping and monitor loops stop, the tunnel disconnects and the
        // server state is cleared. The monitors are then restarted for the signed-out dashboard.
        _pingCts?.Cancel();
        _pingCts?.Dispose();
        _pingCts = null;
        _monitorCts?.Cancel();
        _monitorCts?.Dispose();
        _monitorCts = null;
        await _vpn.DisconnectAsync();
        SubscriptionCache.Clear();
        IsAuthenticated = false;
        Profile = null;
        Devices = [];
        lock (_serverGate)
        {
            // The generation is bumped before the lists are cleared, so any ping or geo step still
            // running cannot republish the old servers.
            System.Threading.Interlocked.Increment(ref _pingGeneration);
            _allServers = [];
        }
        Countries = [];
        SubscriptionBody = null;
        SelectedServerTag = null;
        SelectedServerId = null;
        IsPinging = false;
        StartDashboardMonitors();
        NotifyProfileUi();
        NavigationRequested?.Invoke(typeof(HomePage));
    }

    public void ClearMessages()
    {
        ErrorMessage = null;
        InfoMessage = null;
    }

    /// <summary>
    /// Shared wrapper: it sets IsLoading, clears the previous error and turns any exception from
    /// block into ErrorMessage. Callers never receive an exception from it.
    /// </summary>
    private async System.Threading.Tasks.Task RunBusyAsync(System.Func<System.Threading.Tasks.Task> block)
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            await block();
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// True while the engine holds a system proxy change that still has to be undone.
    /// </summary>
    public bool NeedsProxyCleanup => _vpn.HasSystemProxyLease;

    /// <summary>
    /// A sing-box preference is shown as automatic, followed by the label of the core that is
    /// actually used.
    /// </summary>
    public string MainCoreLabel => CorePreference == VpnCoreKind.SingBox
        ? "Авто · " + CoreLabel : CoreLabel;

    public bool IsPersonalProfile => _activeLocalProfile is not null;

    public string SelectedProfileId =>
        _activeLocalProfile?.Id ?? "obvafen";

    public string ActiveProfileName =>
        _activeLocalProfile?.Name ?? "ObvaFen VPN";

    /// <summary>
    /// While a tunnel is up or starting, this is the running core. Otherwise it is the core Resolve
    /// picks for the current profile, preference and selected server.
    /// </summary>
    public VpnCoreKind EffectiveCore => VpnStatus switch
    {
        VpnStatus.Connected or VpnStatus.Connecting => _vpn.ActiveCore,
        _ => CoreProfileAdapter.Resolve(
            _activeLocalProfile,
            CorePreference,
            SelectedServerTag,
            Countries.SelectMany(c => c.Servers)
                .FirstOrDefault(s => s.Id == SelectedServerId)
                ?.SourceKey)
    };

    public string CoreLabel => CoreProfileAdapter.Label(
        EffectiveCore);

    public string AccentHex =>
        CoreProfileAdapter.Accent(EffectiveCore);

    /// <summary>
    /// Country codes available on the free plan, compared ignoring case.
    /// </summary>
    private static readonly System.Collections.Generic
        .HashSet<string> FreeCountryCodes = new(
            [
                "NL", "BG"
            ],
            System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Three cases: a personal profile, the signed-in account, or the signed-out prompt.
    /// </summary>
    public string ProfileStatusLabel
    {
        get
        {
            if (IsPersonalProfile)
                return "Личный профиль · хранится только на этом ПК";
            return IsAuthenticated
                ? "Сервис ObvaFen · серверы вашего аккаунта"
                : "Добавьте свой профиль или войдите в ObvaFen";
        }
    }
}
