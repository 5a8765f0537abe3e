/*
 * Holds Windows proxy settings and computes what to write back when a lease ends. It merges the
 * values from before the lease with any changes made since.
 */
namespace PriroRel.Core.Vpn;

public sealed record SystemProxySettings(uint Flags, string Server, string Bypass, string AutoConfigUrl)
{
    public const uint ProxyFlag = 0x02;
    public static SystemProxySettings Loopback(int port)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // Flags 0x03 include ProxyFlag, so SameAs and the ProxyFlag checks elsewhere treat this
        // value as the proxy being on.
        return new SystemProxySettings(0x03, $"127.0.0.1:{port}", "<local>", "");
    }

    /// <summary>
    /// Only the low four flag bits take part. AutoConfigUrl is compared case-sensitively, while
    /// Server and Bypass are not.
    /// </summary>
    public bool SameAs(SystemProxySettings other) =>
        (Flags & 0x0f) == (other.Flags & 0x0f) &&
        string.Equals(Server, other.Server, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Bypass, other.Bypass, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(AutoConfigUrl, other.AutoConfigUrl, StringComparison.Ordinal);

    public static SystemProxySettings? Restoration(SystemProxySettings current, SystemProxySettings before, SystemProxySettings applied)
    {
        // Returns null when the server is no longer the applied one, which leaves outside changes
        // in place.
        if (!string.Equals(current.Server, applied.Server, StringComparison.OrdinalIgnoreCase)) return null;
        // Flags that are unchanged revert to the prior value. If the proxy bit was cleared in the
        // meantime, the current flags stay. Otherwise only the proxy bit comes from the prior
        // value: for example, before 0x01, applied 0x03 and current 0x0B give (0x0B & ~0x02) |
        // 0x00 = 0x09.
        uint flags = current.Flags == applied.Flags
            ? before.Flags
            : ((current.Flags & ProxyFlag) == 0)
                ? current.Flags
                : (current.Flags & ~ProxyFlag) | (before.Flags & ProxyFlag);
        return current with
        {
            Flags = flags,
            Server = before.Server,
            Bypass = current.Bypass == applied.Bypass ? before.Bypass : current.Bypass,
            AutoConfigUrl = current.AutoConfigUrl == applied.AutoConfigUrl ? before.AutoConfigUrl : current.AutoConfigUrl,
        };
    }
}
/// <param name="Applied">Полные настройки, которые PriroRel включила.</param>
public sealed record SystemProxyLease(int OwnerPid, long OwnerStartUtcTicks, string SessionId, SystemProxySettings Before, SystemProxySettings Applied);
