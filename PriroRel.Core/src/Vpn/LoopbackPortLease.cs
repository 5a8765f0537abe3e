/*
 * Reserves a free loopback TCP port by binding to port 0 with exclusive address use. The listener
 * stays open until Release or Dispose stops it.
 */
using System.Net;
using System.Net.Sockets;
namespace PriroRel.Core.Vpn;
internal sealed class LoopbackPortLease : IDisposable
{
    private TcpListener? _listener;
    private LoopbackPortLease(TcpListener listener)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }
    public int Port { get; }
    public static LoopbackPortLease Acquire()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0) { Server = { ExclusiveAddressUse = true } };
        listener.Start(1);
        return new LoopbackPortLease(listener);
    }
    /// <summary>
    /// Interlocked.Exchange makes this idempotent, so only the first call stops the listener.
    /// </summary>
    public void Release() => Interlocked.Exchange(ref _listener, null)?.Stop();
    public void Dispose() => Release();
}
