using System.Net.NetworkInformation;
using PriroRel.Core.Api;

namespace PriroRel.Core.Vpn;

public static class LoopbackRouteGuard
{
    /// <summary>Индекс интерфейса Loopback (обычно 1, но не обязательно).</summary>
    public static int LoopbackInterfaceIndex => GetLoopbackInterfaceIndex();

    public static bool IsIpv4LoopbackReachable()
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // Waits at most 750 ms, and any exception counts as unreachable.
            return ping.Send(System.Net.IPAddress.Loopback, 750).Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    public static async System.Threading.Tasks.Task EnsureAsync(CancellationToken ct = default)
    {
        if (IsIpv4LoopbackReachable())
            return;

        // If the plain restore reports success but the ping still fails, control falls through to
        // the elevated attempt.
        if (TryRestoreLoopbackRoute())
        {
            await System.Threading.Tasks.Task.Delay(300, ct);
            if (IsIpv4LoopbackReachable())
                return;
        }

        // If elevation is declined or the script fails, the final throw below is reached.
        if (TryRestoreLoopbackRouteElevated())
        {
            await System.Threading.Tasks.Task.Delay(500, ct);
            if (!IsIpv4LoopbackReachable())
                throw LumenApiException.Network(
                    "Не удалось восстановить localhost (127.0.0.1). Перезагрузите ПК или выполните в cmd от администратора: " +
                    $"route add 127.0.0.0 mask 255.0.0.0 127.0.0.1 metric 1 if {LoopbackInterfaceIndex}");
            return;
        }

        throw LumenApiException.Network(
            "Сломан маршрут localhost (127.0.0.1). Запустите от администратора: " +
            $"route add 127.0.0.0 mask 255.0.0.0 127.0.0.1 metric 1 if {LoopbackInterfaceIndex}");
    }

    public static void RepairAfterVpnDisconnect()
    {
        if (IsIpv4LoopbackReachable())
            return;
        TryRestoreLoopbackRouteElevated();
    }

    private static bool TryRestoreLoopbackRoute()
    {
        // The delete result is ignored, since the route may be absent. Success is judged by the
        // add alone.
        RunRoute("delete 127.0.0.0");
        return RunRoute($"add 127.0.0.0 mask 255.0.0.0 127.0.0.1 metric 1 if {LoopbackInterfaceIndex}");
    }

    private static bool TryRestoreLoopbackRouteElevated()
    {
        var script = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroRel",
            "vpn-work",
            "restore-loopback.bat");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(script)!);
            // The script is rewritten on every call, so it carries the current interface index.
            // exit /b passes route add's error level out as the process exit code.
            File.WriteAllText(
                script,
                "@echo off\r\n" +
                "route delete 127.0.0.0 >nul 2>&1\r\n" +
                $"route add 127.0.0.0 mask 255.0.0.0 127.0.0.1 metric 1 if {LoopbackInterfaceIndex}\r\n" +
                "exit /b %ERRORLEVEL%");
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = script,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            // If the script has not exited within 15 s, reading ExitCode throws and a catch
            // returns false. A null process also yields false.
            p?.WaitForExit(15_000);
            return p?.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    internal static bool RunRoute(string arguments)
    {
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "route",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Same pattern with a 5 s limit: an unfinished process makes ExitCode throw, and that
            // becomes false.
            p?.WaitForExit(5000);
            return p?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static int GetLoopbackInterfaceIndex()
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(static n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            // Falls back to index 1 when there is no loopback interface or no IPv4 properties, or
            // when enumeration throws.
            return nic?.GetIPProperties().GetIPv4Properties()?.Index ?? 1;
        }
        catch
        {
            return 1;
        }
    }
}
