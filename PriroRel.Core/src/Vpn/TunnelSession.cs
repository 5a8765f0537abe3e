using PriroRel.Core.Profiles;

namespace PriroRel.Core.Vpn;

/// <summary>
/// Active tunnel parameters (subscription + chosen node).
/// </summary>
public sealed record TunnelSession(
    string SubscriptionBody,
    string ServerTag,
    string ServerLabel,
    string? ServerHost = null,
    string? ServerSourceKey = null,
    TunnelRoutingOptions? RoutingOptions = null,
    LocalProfile? Profile = null,
    VpnCoreKind Core = VpnCoreKind.Auto,
    TrafficCaptureMode CaptureMode = TrafficCaptureMode.Tun);
