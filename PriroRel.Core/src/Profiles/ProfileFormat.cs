namespace PriroRel.Core.Profiles;

public enum ProfileFormat { XraySubscription, XrayConfig, Mihomo, SingBox, AmneziaWG }

/// <summary>
/// Auto is the one kind with no matching ProfileFormat.
/// </summary>
public enum VpnCoreKind { Auto, Xray, Mihomo, SingBox, AmneziaWG }
