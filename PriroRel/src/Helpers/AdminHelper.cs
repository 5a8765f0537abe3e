/*
 * Detects whether the process holds Administrator rights and restarts the same executable elevated
 * through the shell's "runas" verb, tagging the new process with ElevationArg so
 * IsElevationRelaunch can recognize it.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace PriroRel.Helpers;

public static class AdminHelper
{
    // Marks a process as a relaunch that was started elevated.
    public const string ElevationArg = "--elevated";

    public static bool IsRunningAsAdmin()
    {
        // Elevation is reported as false on non-Windows platforms, without querying the identity.
        if (!OperatingSystem.IsWindows())
            return false;

        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static bool IsElevationRelaunch()
        => Environment.GetCommandLineArgs().Any(arg =>
               arg.Equals(ElevationArg, StringComparison.OrdinalIgnoreCase));

    // Relaunches this exact executable elevated.
    // Returns false if the user declines the UAC prompt.
    public static bool TryRelaunchAsAdmin()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
            return false;

        try
        {
            // Verb "runas" only takes effect with UseShellExecute set to true; a declined prompt
            // surfaces as an exception, which is caught below.
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = ElevationArg,
                UseShellExecute = true,
                Verb = "runas",
            });
            // True only means the elevated process started; this process keeps running and the
            // caller decides whether to exit.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
