using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PriroRel.Core.Profiles;

/// <summary>Adapter from v2rayN share links and base64 subscriptions to Xray outbounds.</summary>
public static class UriSubscription
{
    private static readonly Regex Scheme = new("^[a-zA-Z][a-zA-Z0-9+.-]*://");

    public static string? Normalize(string input)
    {
        var text = input.Trim(); if (text.StartsWith('{') || text.StartsWith('[')) return null;
        var body = text; if (!Scheme.IsMatch(text)) try { body = Decode64(text); } catch { return null; }
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!lines.Any(l => Scheme.IsMatch(l))) return null;
        if (lines.Length > 1024) throw new ArgumentException("Подписка содержит больше 1024 узлов.");
        var array = new JsonArray();
        for (var i = 0; i < lines.Length; i++) try {
            var node = Parse(lines[i]); CoreProfileAdapter.ValidateReferences(node); array.Add(node);
        } catch (Exception ex) when (ex is not OutOfMemoryException) { throw new ArgumentException($"Не удалось разобрать узел {i + 1}. Поддерживаются VLESS, VMess, Trojan, Shadowsocks, Hysteria2 и TUIC; для остальных используйте родной JSON/YAML."); }
        return lines.All(l => l.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) ? null : array.ToJsonString();
    }

    public static JsonObject Parse(string link)
    {
        var scheme = link.Split("://", 2, StringSplitOptions.None)[0].ToLowerInvariant();
        if (!Scheme.IsMatch(link)) throw new ArgumentException();
        if (scheme == "vmess") return Vmess(link[8..]);
        if (scheme == "ss") link = NormalizeShadowsocks(link);
        var uri = new Uri(link); var host = uri.Host.Trim('[', ']'); var port = uri.IsDefaultPort ? 443 : uri.Port;
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) throw new ArgumentException();
        var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')); if (string.IsNullOrWhiteSpace(name)) name = scheme.ToUpperInvariant();
        var query = Query(uri.Query); var user = Uri.UnescapeDataString(uri.UserInfo); if (string.IsNullOrEmpty(user)) throw new ArgumentException();
        JsonObject node;
        if (scheme == "vless")
            node = PriroRel.Core.Vpn.XrayConfigBuilder.VlessUriToOutbound(link, name);
        else if (scheme == "trojan")
        {
            if (!query.ContainsKey("security")) query["security"] = "tls";
            node = new JsonObject { ["protocol"] = "trojan", ["settings"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["address"] = host, ["port"] = port, ["password"] = user }) }, ["streamSettings"] = Stream(uri.Authority[(uri.Authority.LastIndexOf('@') + 1)..], query) };
        }
        else if (scheme == "ss")
        {
            var pair = (user.Contains(':') ? user : Decode64(user)).Split(':', 2);
            if (pair.Length != 2 || pair.Any(string.IsNullOrEmpty)) throw new ArgumentException();
            var server = new JsonObject { ["address"] = host, ["port"] = port, ["method"] = pair[0], ["password"] = pair[1] };
            if (query.TryGetValue("plugin", out var plugin)) server["lumenPlugin"] = plugin;
            node = new JsonObject { ["protocol"] = "shadowsocks", ["settings"] = new JsonObject { ["servers"] = new JsonArray(server) } };
        }
        else if (scheme is "hysteria2" or "hy2" or "tuic")
        {
            var tlsSettings = new JsonObject
            {
                ["serverName"] = Get(query, host, "sni", "peer", "serverName"), ["allowInsecure"] = IsTrue(Get(query, "false", "insecure", "allow_insecure", "allowInsecure")), ["alpn"] = new JsonArray(Get(query, "h3", "alpn").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => (JsonNode?)JsonValue.Create(v)).ToArray())
            };
            if (query.TryGetValue("pinSHA256", out var pin)) tlsSettings["lumenCertificatePin"] = pin;
            var tls = new JsonObject { ["security"] = "tls", ["tlsSettings"] = tlsSettings }; var settings = new JsonObject { ["address"] = host, ["port"] = port };
            if (scheme == "tuic")
            {
                var identity = user.Split(':', 2); if (identity.Length != 2 || !Guid.TryParse(identity[0], out _)) throw new ArgumentException();
                settings["uuid"] = identity[0]; settings["password"] = identity[1]; settings["congestion_control"] = Get(query, "cubic", "congestion_control", "congestion-controller"); settings["udp_relay_mode"] = Get(query, "native", "udp_relay_mode", "udp-relay-mode");
                if (query.TryGetValue("reduce_rtt", out var reduce)) settings["zero_rtt_handshake"] = IsTrue(reduce);
                node = new JsonObject { ["protocol"] = "tuic", ["settings"] = settings, ["streamSettings"] = tls };
            }
            else
            {
                settings["version"] = 2; tls["network"] = "hysteria"; tls["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = user };
                if (query.TryGetValue("obfs", out var obfs) && !string.IsNullOrWhiteSpace(obfs)) { if (obfs != "salamander" || !query.TryGetValue("obfs-password", out var password) || password.Length == 0) throw new ArgumentException(); tls["finalmask"] = new JsonObject { ["udp"] = new JsonArray(new JsonObject { ["type"] = "salamander", ["settings"] = new JsonObject { ["password"] = password } }) }; }
                if (query.ContainsKey("mport") || query.ContainsKey("ports")) throw new ArgumentException("Port hopping requires a native profile.");
                node = new JsonObject { ["protocol"] = "hysteria", ["settings"] = settings, ["streamSettings"] = tls };
            }
        }
        else throw new ArgumentException();
        node["tag"] = "proxy"; return new JsonObject { ["remarks"] = name, ["outbounds"] = new JsonArray(node) };
    }

    private static JsonObject Vmess(string encoded)
    {
        var root = JsonNode.Parse(Decode64(encoded.Split('#', 2)[0]))!.AsObject(); string Field(string key, string fallback = "") => root[key]?.ToString() ?? fallback;
        var add = Field("add"); var port = int.Parse(Field("port")); if (add.Length == 0 || port is < 1 or > 65535 || !Guid.TryParse(Field("id"), out _)) throw new ArgumentException();
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["type"] = Field("net", "tcp"), ["security"] = Field("tls", "none"), ["host"] = Field("host"), ["path"] = Field("path", "/"), ["sni"] = new[] { Field("sni"), Field("host"), add }.First(v => !string.IsNullOrWhiteSpace(v)), ["alpn"] = Field("alpn"), ["fp"] = Field("fp", "chrome") };
        if (query["type"] == "grpc") query["serviceName"] = Field("path");
        var stream = Stream($"{(add.Contains(':') ? "[" + add + "]" : add)}:{port}", query);
        if (Field("type", "none") is not ("none" or "")) stream["tcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = Field("type") } };
        var user = new JsonObject { ["id"] = Field("id"), ["alterId"] = int.Parse(Field("aid", "0")), ["security"] = Field("scy", "auto") };
        return new JsonObject { ["remarks"] = string.IsNullOrWhiteSpace(Field("ps")) ? "VMess" : Field("ps"), ["outbounds"] = new JsonArray(new JsonObject { ["tag"] = "proxy", ["protocol"] = "vmess", ["settings"] = new JsonObject { ["vnext"] = new JsonArray(new JsonObject { ["address"] = add, ["port"] = port, ["users"] = new JsonArray(user) }) }, ["streamSettings"] = stream }) };
    }

    private static JsonObject Stream(string authority, Dictionary<string, string> query)
    {
        var stream = (JsonObject)PriroRel.Core.Vpn.XrayConfigBuilder.VlessUriToOutbound("vless://00000000-0000-4000-8000-000000000001@" + authority + "?" + string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))), "node")["streamSettings"]!;
        if (stream["tlsSettings"] is JsonObject tls && query.TryGetValue("allowInsecure", out var insecure)) tls["allowInsecure"] = IsTrue(insecure);
        return (JsonObject)stream.DeepClone();
    }

    private static string NormalizeShadowsocks(string link)
    {
        var value = link[5..]; var fragment = value.IndexOf('#'); var before = fragment < 0 ? value : value[..fragment]; var after = fragment < 0 ? "" : value[fragment..];
        return !before.Contains('@') ? "ss://" + Decode64(before) + after : link;
    }

    public static string Decode64(string body)
    {
        var normalized = Regex.Replace(body, @"\s+", "").Replace('-', '+').Replace('_', '/');
        return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(normalized.PadRight((normalized.Length + 3) / 4 * 4, '=')));
    }

    internal static Dictionary<string, string> Query(string text) => text.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).GroupBy(p => Uri.UnescapeDataString(p[0]), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().Length == 2 ? Uri.UnescapeDataString(g.Last()[1]) : "", StringComparer.OrdinalIgnoreCase);
    private static string Get(Dictionary<string, string> query, string fallback, params string[] keys) => keys.Select(k => query.GetValueOrDefault(k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? fallback;
    private static bool IsTrue(string value) => value is "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
}
