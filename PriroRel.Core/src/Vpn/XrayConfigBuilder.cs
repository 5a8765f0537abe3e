using System.Text.Json;
using System.Text.Json.Nodes;
using PriroRel.Core.Profiles;
using PriroRel.Core.Subscription;

namespace PriroRel.Core.Vpn;

/// <summary>
/// Builds Xray outbounds from VLESS links and runnable Xray configs from a subscription row.
/// </summary>
public static class XrayConfigBuilder
{
    /// <summary>
    /// Private and loopback ranges that always go direct.
    /// </summary>
    internal static readonly string[] PrivateRanges =
        ["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8", "169.254.0.0/16", "100.64.0.0/10", "::1/128", "fc00::/7", "fe80::/10"];

    /// <summary>
    /// .ru, .su and .рф (in its ASCII form).
    /// </summary>
    internal static readonly string[] RussianDomains = ["domain:ru", "domain:su", "domain:xn--p1ai"];

    public static JsonObject VlessUriToOutbound(string link, string name)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("vless", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Некорректная VLESS-ссылка.");
        var id = Uri.UnescapeDataString(uri.UserInfo);
        if (!Guid.TryParse(id, out _)) throw new ArgumentException("Некорректный UUID в VLESS-ссылке.");
        var host = uri.Host.Trim('[', ']');
        var port = uri.IsDefaultPort ? 443 : uri.Port;
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) throw new ArgumentException("Некорректный адрес или порт в VLESS-ссылке.");
        var query = UriSubscription.Query(uri.Query);
        string Get(string key, string fallback = "") => query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

        var user = new JsonObject { ["id"] = id, ["encryption"] = Get("encryption", "none") };
        if (Get("flow") is { Length: > 0 } flow) user["flow"] = flow;

        var network = Get("type", "tcp");
        var security = Get("security", "none");
        var stream = new JsonObject { ["network"] = network, ["security"] = security };
        var sni = Get("sni", Get("host", host));
        var fingerprint = Get("fp");
        if (security == "tls")
        {
            var tls = new JsonObject { ["serverName"] = sni };
            if (fingerprint.Length > 0) tls["fingerprint"] = fingerprint;
            if (Get("alpn") is { Length: > 0 } alpn) tls["alpn"] = new JsonArray(alpn.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            stream["tlsSettings"] = tls;
        }
        else if (security == "reality")
        {
            stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = sni, ["fingerprint"] = Get("fp", "chrome"), ["publicKey"] = Get("pbk"), ["shortId"] = Get("sid"), ["spiderX"] = Get("spx"),
            };
        }
        else if (security != "none") throw new ArgumentException($"Неизвестный режим безопасности «{security}» в VLESS-ссылке.");

        switch (network)
        {
            case "ws":
                stream["wsSettings"] = new JsonObject { ["path"] = Get("path", "/"), ["host"] = Get("host") };
                break;
            case "httpupgrade":
                stream["httpupgradeSettings"] = new JsonObject { ["path"] = Get("path", "/"), ["host"] = Get("host") };
                break;
            case "xhttp" or "splithttp":
                stream["xhttpSettings"] = new JsonObject { ["path"] = Get("path", "/"), ["host"] = Get("host"), ["mode"] = Get("mode", "auto") };
                break;
            case "grpc":
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = Get("serviceName"), ["multiMode"] = Get("mode") == "multi" };
                break;
            case "tcp" when Get("headerType", "none") != "none":
                stream["tcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = Get("headerType") } };
                break;
        }

        return new JsonObject
        {
            ["tag"] = name,
            ["protocol"] = "vless",
            ["settings"] = new JsonObject { ["vnext"] = new JsonArray(new JsonObject { ["address"] = host, ["port"] = port, ["users"] = new JsonArray(user) }) },
            ["streamSettings"] = stream,
        };
    }

    /// <summary>
    /// Picks the row by source key, else by tag, and gives it a SOCKS inbound on 127.0.0.1:port,
    /// "direct" and "block" outbounds and the routing options.
    /// </summary>
    public static string BuildRunnableConfig(string body, string tag, string? sourceKey, TunnelRoutingOptions routing, int port)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var rows = XraySubscriptionParser.Rows(body);
        var row = (sourceKey is null ? null : rows.FirstOrDefault(r => XraySubscriptionParser.Key(r) == sourceKey))
                  ?? rows.FirstOrDefault(r => r["remarks"]?.ToString() == tag)
                  ?? throw new ArgumentException($"Сервер «{tag}» не найден в подписке. Обновите список серверов.");
        var proxy = XraySubscriptionParser.ProxyOutbound(row) ?? throw new ArgumentException($"У сервера «{tag}» нет VPN-узла.");

        var outbounds = new JsonArray();
        foreach (var outbound in ((JsonArray)row["outbounds"]!).OfType<JsonObject>())
        {
            if (outbound["tag"]?.ToString() is "direct" or "block" && outbound != proxy) continue;
            var copy = (JsonObject)outbound.DeepClone();
            if (outbound == proxy)
            {
                copy["tag"] = "proxy";
                outbounds.Insert(0, copy);
            }
            else outbounds.Add(copy);
        }
        outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" });
        outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });

        var rules = new JsonArray(Rule("ip", PrivateRanges));
        if (routing.BypassRuDirect)
        {
            rules.Add(Rule("domain", RussianDomains));
            rules.Add(Rule("ip", ["geoip:ru"]));
        }
        if (routing.DirectProcesses.Count > 0) rules.Add(Rule("process", routing.DirectProcesses));

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "socks-in", ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
                ["sniffing"] = new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls") },
            }),
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["domainStrategy"] = "IPIfNonMatch", ["rules"] = rules },
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonObject Rule(string field, IEnumerable<string> values) => new()
    {
        ["type"] = "field",
        [field] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
        ["outboundTag"] = "direct",
    };
}
