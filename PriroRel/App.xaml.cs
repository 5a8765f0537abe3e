using Microsoft.UI.Xaml;
using PriroRel.Helpers;

namespace PriroRel;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The main window, once launched; pickers take their owner handle from it.
    /// </summary>
    public Window? MainWindowInstance { get; private set; }

    /// <summary>
    /// TUN needs administrator rights, so an ordinary start offers the elevated relaunch once and
    /// ends when it is accepted. Declined, the app runs without them.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (!AdminHelper.IsRunningAsAdmin() && !AdminHelper.IsElevationRelaunch() && AdminHelper.TryRelaunchAsAdmin())
        {
            Exit();
            return;
        }

        MainWindowInstance = new MainWindow();
        MainWindowInstance.Activate();
    }
}
