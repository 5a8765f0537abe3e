// Stand-ins for the Windows proxy settings (WinINet, WindowsSystemProxyBackend) and for the DPAPI
// lease file (DpapiSystemProxyLeaseStore), kept in memory, so the system-proxy connect of VpnEngine
// runs on any OS.
using PriroRel.Core.Vpn;

namespace PriroRel.Stubs.SystemProxy;

/// <summary>
/// The proxy settings as one value; starts with a direct connection and no proxy.
/// </summary>
public sealed class InMemorySystemProxyBackend : ISystemProxyBackend
{
    private readonly object _gate = new();
    private SystemProxySettings _current = new(0x01, "", "", "");

    public SystemProxySettings Read()
    {
        lock (_gate) return _current;
    }

    public void Write(SystemProxySettings settings)
    {
        lock (_gate) _current = settings;
    }
}

/// <summary>
/// The lease record as one value, with a lock that serializes its users.
/// </summary>
public sealed class InMemorySystemProxyLeaseStore : ISystemProxyLeaseStore
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SystemProxyLease? _lease;

    public IDisposable Lock()
    {
        _lock.Wait();
        return new Releaser(_lock);
    }

    public SystemProxyLease? Load() => _lease;

    public void Save(SystemProxyLease lease) => _lease = lease;

    public void Clear() => _lease = null;

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? _gate = gate;

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
