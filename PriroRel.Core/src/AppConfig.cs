namespace PriroRel.Core;

public static class AppConfig
{
    public const string Version = "1.2.0";
    public const int VersionCode = 17;
    public const string ApiBaseUrl = "https://vpn.service.example";
    /// <summary>
    /// For example "PriroRel/1.2.0"; it follows Version.
    /// </summary>
    public const string UserAgent = "PriroRel/" + Version;
    public const string SubscriptionUserAgent = "v2rayNG/1.9.0";
    public const int LocalProxyPort = 10808;
    public const int TunMtu = 1500;
    public const string TunIpv4 = "172.19.0.1";
    public const string TunGateway = "172.19.0.1/30";
    public const string TunIpv6 = "fd00:19::1";
    public const string TunIpv6Gateway = "fd00:19::1/64";
    public const bool CorpBuild = false;
}
