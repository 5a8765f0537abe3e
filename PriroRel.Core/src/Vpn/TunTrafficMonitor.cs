using System.Net.NetworkInformation;

namespace PriroRel.Core.Vpn;

/// <summary>
/// Monitors throughput through the virtual tunnel interface (<c>PriroRel</c>).
/// </summary>
public static class TunTrafficMonitor
{
    /// <summary>Fixed tunnel adapter name.</summary>
    public const string TunnelName = "PriroRel";

    /// <summary>
    /// True only when an adapter named PriroRel exists and is operationally Up; a present but down
    /// adapter counts as absent.
    /// </summary>
    public static bool IsTunnelInterfaceUp()
        => FindTunnelNic() is not null;

    /// <summary>Cumulative received / sent bytes on the tunnel adapter, or null if missing.</summary>
    public static (long ReceivedBytes, long SentBytes)? SampleBytes()
    {
        var nic = FindTunnelNic();
        if (nic is null) return null;

        // Counters are cumulative IPv4 totals, so callers derive speed from the difference between
        // two samples.
        var stats = nic.GetIPv4Statistics();
        return (stats.BytesReceived, stats.BytesSent);
    }

    private static NetworkInterface? FindTunnelNic() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(nic =>
                nic.OperationalStatus == OperationalStatus.Up &&
                nic.Name.Equals(
                    TunnelName,
                    StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses decimal units: 1,500,000 gives "1.5 MB/s", 2,500 gives "3 KB/s" (rounded), 999 gives
    /// "999 B/s".
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1_000_000)
            return $"{bytesPerSecond / 1_000_000:0.0} MB/s";
        if (bytesPerSecond >= 1000)
            return $"{bytesPerSecond / 1000:0} KB/s";
        return $"{bytesPerSecond:0} B/s";
    }
}
