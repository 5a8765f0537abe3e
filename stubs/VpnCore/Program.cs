// Stand-in for the external cores (xray.exe, sing-box.exe, mihomo.exe, lumen-awg.exe): it reads the
// config it is started with, in the form each core takes (xray/sing-box "run -c FILE", mihomo
// "-f FILE -d DIR", lumen-awg "FILE"), and listens on the loopback port that config names, as a
// plain HTTP and SOCKS5 proxy that connects directly to the target. It tunnels nothing; it lets the
// engine start, wait for and stop a core, and lets traffic pass through the local proxy.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var configPath = Value(args, "-c") ?? Value(args, "-f") ?? args.LastOrDefault();
if (configPath is null || !File.Exists(configPath))
{
    Console.Error.WriteLine($"config not found: {configPath}");
    return 1;
}

int port;
try
{
    port = ListenPort(JsonNode.Parse(File.ReadAllText(configPath))!.AsObject());
}
catch (Exception ex)
{
    Console.Error.WriteLine($"failed to read config {configPath}: {ex.Message}");
    return 1;
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port} (HTTP and SOCKS5, direct)");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client));
}

static string? Value(string[] args, string flag) => Array.IndexOf(args, flag) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

// Xray: inbounds[0].port; sing-box: inbounds[0].listen_port; Mihomo: mixed-port; lumen-awg: socksPort.
static int ListenPort(JsonObject config) =>
    (config["mixed-port"] ?? config["socksPort"] ?? config["inbounds"]?[0]?["listen_port"] ?? config["inbounds"]?[0]?["port"])?.GetValue<int>()
    ?? throw new InvalidDataException("no inbound port in the config");

static async Task ServeAsync(TcpClient client)
{
    using (client)
    {
        try
        {
            var stream = client.GetStream();
            var first = new byte[1];
            if (await stream.ReadAsync(first) == 0) return;
            var (host, port, reply, forward) = first[0] == 5 ? await SocksAsync(stream) : await HttpAsync(stream, first[0]);
            using var target = new TcpClient();
            await target.ConnectAsync(host, port);
            var upstream = target.GetStream();
            await stream.WriteAsync(reply);
            await upstream.WriteAsync(forward);
            await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException)
        {
        }
    }
}

// SOCKS5 without authentication, CONNECT only.
static async Task<(string Host, int Port, byte[] Reply, byte[] Forward)> SocksAsync(NetworkStream stream)
{
    var methods = await ReadAsync(stream, (await ReadAsync(stream, 1))[0]);
    if (!methods.Contains((byte)0)) throw new InvalidDataException("no acceptable method");
    await stream.WriteAsync(new byte[] { 5, 0 });
    var head = await ReadAsync(stream, 4);
    if (head[1] != 1)
    {
        await stream.WriteAsync(new byte[] { 5, 7, 0, 1, 0, 0, 0, 0, 0, 0 });
        throw new InvalidDataException("only CONNECT is served");
    }
    var host = head[3] switch
    {
        1 => new IPAddress(await ReadAsync(stream, 4)).ToString(),
        4 => new IPAddress(await ReadAsync(stream, 16)).ToString(),
        3 => Encoding.ASCII.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0])),
        _ => throw new InvalidDataException("unknown address type"),
    };
    var port = await ReadAsync(stream, 2);
    return (host, port[0] << 8 | port[1], [5, 0, 0, 1, 127, 0, 0, 1, 0, 0], []);
}

// CONNECT host:port, or a request in absolute form, forwarded in origin form.
static async Task<(string Host, int Port, byte[] Reply, byte[] Forward)> HttpAsync(NetworkStream stream, byte first)
{
    var head = new List<byte> { first };
    while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
    {
        if (head.Count > 64 * 1024) throw new InvalidDataException("request head too long");
        head.Add((await ReadAsync(stream, 1))[0]);
    }
    var text = Encoding.ASCII.GetString(head.ToArray());
    var lineEnd = text.IndexOf("\r\n", StringComparison.Ordinal);
    var parts = text[..lineEnd].Split(' ');
    if (parts.Length != 3) throw new InvalidDataException("bad request line");
    if (parts[0] == "CONNECT")
    {
        var target = new Uri("tcp://" + parts[1]);
        return (target.Host.Trim('[', ']'), target.Port, Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"), []);
    }
    var uri = new Uri(parts[1]);
    var headers = string.Join("\r\n", text[(lineEnd + 2)..].Split("\r\n").Where(h => !h.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)));
    return (uri.Host.Trim('[', ']'), uri.Port, [], Encoding.ASCII.GetBytes($"{parts[0]} {uri.PathAndQuery} {parts[2]}\r\n{headers}"));
}

static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
{
    var buffer = new byte[count];
    await stream.ReadExactlyAsync(buffer);
    return buffer;
}
