namespace PriroRel.Core.Api;

/// <summary>
/// Declared in the Api namespace, not Vpn.
/// </summary>
public enum VpnStatus { Disconnected, Connecting, Connected, Error }
