using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PriroRel.Core.Api;
using PriroRel.Core.Profiles;

namespace PriroRel.Core.Subscription;

/// <summary>
/// Reads an Xray subscription: a JSON array of rows {remarks, outbounds} or share-link text, plain
/// or Base64, one link a line.
/// </summary>
public static class XraySubscriptionParser
{
    private static readonly Dictionary<string, string> ProtocolLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["vless"] = "VLESS", ["vmess"] = "VMess", ["trojan"] = "Trojan", ["shadowsocks"] = "Shadowsocks",
        ["hysteria"] = "Hysteria2", ["hysteria2"] = "Hysteria2", ["tuic"] = "TUIC",
    };

    private static readonly Dictionary<string, string> TransportLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ws"] = "WS", ["grpc"] = "gRPC", ["httpupgrade"] = "HTTPUpgrade", ["xhttp"] = "XHTTP", ["splithttp"] = "XHTTP",
        ["h2"] = "H2", ["http"] = "H2", ["kcp"] = "mKCP", ["quic"] = "QUIC",
    };

    /// <summary>
    /// Never throws: rows that yield no server are skipped, and unreadable text gives an empty list.
    /// </summary>
    public static List<ServerOption> ParseServers(string body)
    {
        var servers = new List<ServerOption>();
        foreach (var row in Rows(body))
        {
            try
            {
                if (ToServer(row) is { } server) servers.Add(server);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
        return servers;
    }

    /// <summary>
    /// The subscription rows in order; share links that cannot be parsed are left out.
    /// </summary>
    internal static List<JsonObject> Rows(string body)
    {
        try
        {
            var text = body.Trim();
            if (text.StartsWith('['))
                return JsonNode.Parse(text) is JsonArray array ? array.OfType<JsonObject>().ToList() : [];
            if (!text.Contains("://")) text = UriSubscription.Decode64(text);
            var rows = new List<JsonObject>();
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                try { rows.Add(UriSubscription.Parse(line)); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
            return rows;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [];
        }
    }

    /// <summary>
    /// A hash of the row's own text, so the same row gives the same key alone or in its list.
    /// </summary>
    internal static string Key(JsonObject row) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(row.ToJsonString())))[..24].ToLowerInvariant();

    /// <summary>
    /// The first outbound that is not a utility one (freedom, blackhole, dns).
    /// </summary>
    internal static JsonObject? ProxyOutbound(JsonObject row) =>
        (row["outbounds"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(o => o["protocol"]?.ToString() is { } p && p is not ("freedom" or "blackhole" or "dns"));

    /// <summary>
    /// The server entry of an outbound: vnext[0], servers[0] or the settings themselves.
    /// </summary>
    internal static JsonObject? Endpoint(JsonObject proxy)
    {
        var settings = proxy["settings"] as JsonObject;
        return (settings?["vnext"]?[0] ?? settings?["servers"]?[0] ?? settings) as JsonObject;
    }

    private static ServerOption? ToServer(JsonObject row)
    {
        var proxy = ProxyOutbound(row);
        if (proxy is null) return null;
        var endpoint = Endpoint(proxy);
        var host = endpoint?["address"]?.ToString();
        if (string.IsNullOrWhiteSpace(host) || endpoint?["port"] is not JsonValue portValue || !portValue.TryGetValue<int>(out var port)) return null;
        var protocol = proxy["protocol"]!.ToString();
        var key = Key(row);
        var tag = row["remarks"]?.ToString();
        return new ServerOption(
            string.IsNullOrWhiteSpace(tag) ? $"{host}:{port}" : tag,
            host,
            port,
            ProtocolLabels.GetValueOrDefault(protocol, protocol),
            RouteLabel(proxy["streamSettings"] as JsonObject),
            SelectionKey: key,
            SourceKey: key);
    }

    /// <summary>
    /// Transport and security, e.g. "Reality" or "WS · TLS"; plain TCP without security gives "".
    /// </summary>
    private static string RouteLabel(JsonObject? stream)
    {
        var parts = new List<string>();
        if (TransportLabels.TryGetValue(stream?["network"]?.ToString() ?? "tcp", out var transport)) parts.Add(transport);
        var security = stream?["security"]?.ToString();
        if (security == "tls") parts.Add("TLS");
        else if (security == "reality") parts.Add("Reality");
        return string.Join(" · ", parts);
    }
}
