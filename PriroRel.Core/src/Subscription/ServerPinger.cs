using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PriroRel.Core.Api;

namespace PriroRel.Core.Subscription;

/// <summary>
/// Measures server latency: the median of three TCP connects for TCP protocols, an approximate ICMP
/// ping for the UDP ones (Hysteria2, TUIC), which open no TCP port.
/// </summary>
public static class ServerPinger
{
    private const int Parallelism = 16;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<List<ServerOption>> PingAllAsync(IEnumerable<ServerOption> servers, CancellationToken ct = default)
    {
        using var gate = new SemaphoreSlim(Parallelism);
        return (await Task.WhenAll(servers.Select(async server =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return server.ProtocolLabel is "Hysteria2" or "TUIC"
                    ? server with { PingMs = await IcmpAsync(server.Host).ConfigureAwait(false), LatencyKind = ServerLatencyKind.IcmpApproximate }
                    : server with { PingMs = await TcpAsync(server.Host, server.Port, ct).ConfigureAwait(false), LatencyKind = ServerLatencyKind.Tcp };
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false)).ToList();
    }

    /// <summary>
    /// Null when no connect of the three succeeds in time.
    /// </summary>
    private static async Task<int?> TcpAsync(string host, int port, CancellationToken ct)
    {
        var samples = new List<int>();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            using var client = new TcpClient();
            var watch = Stopwatch.StartNew();
            try
            {
                await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
                samples.Add((int)watch.ElapsedMilliseconds);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
            {
            }
        }
        samples.Sort();
        return samples.Count == 0 ? null : samples[samples.Count / 2];
    }

    private static async Task<int?> IcmpAsync(string host)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, Timeout).ConfigureAwait(false);
            return reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
        }
        catch (Exception ex) when (ex is PingException or SocketException or InvalidOperationException)
        {
            return null;
        }
    }
}
