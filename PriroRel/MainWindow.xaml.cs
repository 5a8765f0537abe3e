using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using PriroRel.Core.Presentation;
using PriroRel.ViewModels;
using PriroRel.Views;
using Windows.Graphics;
using WinRT.Interop;

namespace PriroRel;

public sealed partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private bool _disconnectedForClose;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainViewModel();
        _viewModel.NavigationRequested += page => DispatcherQueue.TryEnqueue(() =>
        {
            if (RootFrame.CurrentSourcePageType != page) RootFrame.Navigate(page, _viewModel);
        });
        _viewModel.UpdateInstallRequested += InstallUpdateAsync;
        Closed += OnClosed;
        Place();
        RootFrame.Navigate(typeof(HomePage), _viewModel);
        StartAsync();
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);

    /// <summary>
    /// Sized to the logical window at the display's DPI, within its work area and centred on it.
    /// </summary>
    private void Place()
    {
        var workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var placement = WindowSizePolicy.Fit(workArea.X, workArea.Y, workArea.Width, workArea.Height, GetDpiForWindow(WindowNative.GetWindowHandle(this)));
        AppWindow.MoveAndResize(new RectInt32(placement.X, placement.Y, placement.Width, placement.Height));
    }

    /// <summary>
    /// Bootstrap handles an expired session itself; any other failure is shown, not thrown.
    /// </summary>
    private async void StartAsync()
    {
        try
        {
            await _viewModel.BootstrapAsync();
        }
        catch (Exception ex)
        {
            _viewModel.ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The installer is started first, so a failure leaves the tunnel as it was; then the tunnel and
    /// the system proxy are put back and the app ends for the installer.
    /// </summary>
    private async Task InstallUpdateAsync(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true })?.Dispose();
        await _viewModel.DisconnectVpnAsync();
        _disconnectedForClose = true;
        Application.Current.Exit();
    }

    /// <summary>
    /// Closing waits for the disconnect, so no core or system proxy outlives the window.
    /// </summary>
    private async void OnClosed(object sender, WindowEventArgs args)
    {
        if (_disconnectedForClose) return;
        args.Handled = true;
        try
        {
            await _viewModel.DisconnectVpnAsync();
        }
        finally
        {
            _disconnectedForClose = true;
            Close();
        }
    }
}
