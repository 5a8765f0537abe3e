/*
 * Immutable VPN bypass settings, with a shared preset where BypassRuDirect is false and
 * DirectProcesses is empty.
 */
using System.Collections.Generic;

namespace PriroRel.Core.Vpn;

/// <summary>
/// Параметры обхода для VPN-туннеля.
/// </summary>
public sealed record TunnelRoutingOptions(bool BypassRuDirect, IReadOnlyList<string> DirectProcesses)
{
    /// <summary>
    /// Built once at type initialization, so every access returns the same instance.
    /// </summary>
    public static TunnelRoutingOptions FullTunnel { get; } = new(
        BypassRuDirect: false,
        DirectProcesses: []);
}
