/*
 * Looks for another active tunnel adapter that may conflict. It returns the name of the first up
 * interface whose name plus description contains a marker, compared case-insensitively, and skips
 * adapters mentioning PriroRel. It returns null if none match.
 */
using System.Net.NetworkInformation;
using PriroRel.Core.Api;
namespace PriroRel.Core.Vpn;
public static class NetworkConflictDetector
{
    private static readonly string[] ConflictingTunnelMarkers =
    [
        "clash",
        "mihomo",
        "meta tunnel"
    ];
    public static string? FindActiveTunnel()
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            string identity = nic.Name + " " + nic.Description;
            if (identity.Contains("PriroRel", StringComparison.OrdinalIgnoreCase)) continue;
            if (ConflictingTunnelMarkers.Any(marker =>
                identity.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                return nic.Name;
        }
        return null;
    }
}
