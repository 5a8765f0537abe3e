namespace PriroRel.Core.Vpn;

internal enum WindowsTunnelArchitecture
{
    HevSocks5,
    NativeXrayTun,
    SystemProxy
}

internal enum TunnelEgressDecision
{
    Confirmed,
    Failed,
}

public enum TrafficCaptureMode
{
    Tun,
    SystemProxy,
}

public interface ISystemProxyBackend
{
    SystemProxySettings Read();
    void Write(SystemProxySettings settings);
}

public interface ISystemProxyLeaseStore
{
    /// <summary>
    /// Dispose the returned handle to release the lock taken here.
    /// </summary>
    IDisposable Lock();
    /// <summary>
    /// Returns null when no lease is stored.
    /// </summary>
    SystemProxyLease? Load();
    void Save(SystemProxyLease lease);
    void Clear();
}
