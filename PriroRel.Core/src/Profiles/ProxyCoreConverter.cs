using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroRel.Core.Profiles;

/// <summary>
/// Turns a runnable Xray config built for one subscription server into the same config for sing-box
/// (JSON) or Mihomo (the JSON form of its YAML), listening as a mixed proxy on 127.0.0.1:port.
/// </summary>
public static class ProxyCoreConverter
{
    private const string GeoIpRuleSetUrl = "https://raw.githubusercontent.com/SagerNet/sing-geoip/rule-set/geoip-{0}.srs";

    public static string Convert(string xrayConfig, VpnCoreKind core, int port)
    {
        if (core is not (VpnCoreKind.SingBox or VpnCoreKind.Mihomo)) throw new ArgumentException($"Преобразование в {CoreProfileAdapter.Label(core)} не поддерживается.");
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var root = JsonNode.Parse(xrayConfig)!.AsObject();
        var proxy = root["outbounds"]?.AsArray().OfType<JsonObject>().FirstOrDefault(o => o["tag"]?.ToString() == "proxy")
                    ?? throw new ArgumentException("В конфигурации нет узла proxy.");
        var rules = root["routing"]?["rules"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var label = CoreProfileAdapter.Label(core);
        var config = core == VpnCoreKind.SingBox ? SingBox(proxy, rules, port, label) : Mihomo(proxy, rules, port, label);
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonObject SingBox(JsonObject proxy, List<JsonObject> xrayRules, int port, string label)
    {
        var rules = new JsonArray();
        var ruleSets = new JsonArray();
        foreach (var rule in xrayRules)
        {
            var outbound = rule["outboundTag"]?.ToString() ?? "proxy";
            if (rule["process"] is not null) throw ProcessRules(label);
            if (rule["domain"] is JsonArray domains)
                rules.Add(new JsonObject { ["domain_suffix"] = Strings(domains.Select(d => Suffix(d, label))), ["outbound"] = outbound });
            if (rule["ip"] is JsonArray ips)
            {
                var cidrs = ips.Select(i => i!.ToString()).Where(i => !i.StartsWith("geoip:")).ToList();
                var countries = ips.Select(i => i!.ToString()).Where(i => i.StartsWith("geoip:")).Select(i => "geoip-" + i[6..]).ToList();
                if (cidrs.Count > 0) rules.Add(new JsonObject { ["ip_cidr"] = Strings(cidrs), ["outbound"] = outbound });
                if (countries.Count > 0) rules.Add(new JsonObject { ["rule_set"] = Strings(countries), ["outbound"] = outbound });
                foreach (var set in countries)
                    ruleSets.Add(new JsonObject { ["tag"] = set, ["type"] = "remote", ["format"] = "binary", ["url"] = string.Format(GeoIpRuleSetUrl, set[6..]) });
            }
        }

        var endpoint = Endpoint(proxy, label);
        var stream = proxy["streamSettings"] as JsonObject;
        var outboundNode = new JsonObject { ["tag"] = "proxy", ["server"] = endpoint["address"]?.ToString(), ["server_port"] = endpoint["port"]?.GetValue<int>() };
        switch (proxy["protocol"]?.ToString())
        {
            case "vless":
                var vlessUser = endpoint["users"]![0]!;
                outboundNode["type"] = "vless";
                outboundNode["uuid"] = vlessUser["id"]?.ToString();
                if (vlessUser["flow"]?.ToString() is { Length: > 0 } flow) outboundNode["flow"] = flow;
                break;
            case "vmess":
                var vmessUser = endpoint["users"]![0]!;
                outboundNode["type"] = "vmess";
                outboundNode["uuid"] = vmessUser["id"]?.ToString();
                outboundNode["security"] = vmessUser["security"]?.ToString() ?? "auto";
                outboundNode["alter_id"] = vmessUser["alterId"]?.GetValue<int>() ?? 0;
                break;
            case "trojan":
                outboundNode["type"] = "trojan";
                outboundNode["password"] = endpoint["password"]?.ToString();
                break;
            case "shadowsocks":
                outboundNode["type"] = "shadowsocks";
                outboundNode["method"] = endpoint["method"]?.ToString();
                outboundNode["password"] = endpoint["password"]?.ToString();
                if (endpoint["lumenPlugin"]?.ToString() is { Length: > 0 } plugin)
                {
                    var parts = plugin.Split(';', 2);
                    outboundNode["plugin"] = parts[0];
                    if (parts.Length == 2) outboundNode["plugin_opts"] = parts[1];
                }
                break;
            case "hysteria":
                outboundNode["type"] = "hysteria2";
                outboundNode["password"] = stream?["hysteriaSettings"]?["auth"]?.ToString();
                if (Salamander(stream) is { } obfsPassword) outboundNode["obfs"] = new JsonObject { ["type"] = "salamander", ["password"] = obfsPassword };
                break;
            case "tuic":
                outboundNode["type"] = "tuic";
                outboundNode["uuid"] = endpoint["uuid"]?.ToString();
                outboundNode["password"] = endpoint["password"]?.ToString();
                outboundNode["congestion_control"] = endpoint["congestion_control"]?.ToString() ?? "cubic";
                outboundNode["udp_relay_mode"] = endpoint["udp_relay_mode"]?.ToString() ?? "native";
                if (endpoint["zero_rtt_handshake"] is { } zeroRtt) outboundNode["zero_rtt_handshake"] = zeroRtt.GetValue<bool>();
                break;
            default:
                throw Unsupported(label, $"протокол {proxy["protocol"]}");
        }

        var security = stream?["security"]?.ToString() ?? "none";
        if (security is "tls" or "reality")
        {
            var source = stream![security == "tls" ? "tlsSettings" : "realitySettings"] as JsonObject ?? new JsonObject();
            if (source["lumenCertificatePin"] is not null) throw Unsupported(label, "закрепление сертификата");
            var tls = new JsonObject { ["enabled"] = true, ["server_name"] = source["serverName"]?.ToString() };
            if (source["allowInsecure"]?.GetValue<bool>() == true) tls["insecure"] = true;
            if (source["alpn"] is JsonArray alpn) tls["alpn"] = alpn.DeepClone();
            if (source["fingerprint"]?.ToString() is { Length: > 0 } fingerprint) tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fingerprint };
            if (security == "reality")
                tls["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = source["publicKey"]?.ToString(), ["short_id"] = source["shortId"]?.ToString() };
            outboundNode["tls"] = tls;
        }
        else if (security != "none") throw Unsupported(label, $"безопасность {security}");

        var transport = Transport(stream, label);
        if (transport is { } t)
        {
            outboundNode["transport"] = t.Network switch
            {
                "ws" => new JsonObject { ["type"] = "ws", ["path"] = t.Path, ["headers"] = new JsonObject { ["Host"] = t.Host } },
                "httpupgrade" => new JsonObject { ["type"] = "httpupgrade", ["path"] = t.Path, ["host"] = t.Host },
                _ => new JsonObject { ["type"] = "grpc", ["service_name"] = t.Path },
            };
        }

        var route = new JsonObject { ["rules"] = rules, ["final"] = "proxy", ["auto_detect_interface"] = true };
        if (ruleSets.Count > 0) route["rule_set"] = ruleSets;
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = false },
            ["inbounds"] = new JsonArray(new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = port }),
            ["outbounds"] = new JsonArray(outboundNode, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = route,
        };
    }

    private static JsonObject Mihomo(JsonObject proxy, List<JsonObject> xrayRules, int port, string label)
    {
        var rules = new JsonArray();
        foreach (var rule in xrayRules)
        {
            var target = rule["outboundTag"]?.ToString() switch { "direct" => "DIRECT", "block" => "REJECT", _ => "proxy" };
            if (rule["process"] is not null) throw ProcessRules(label);
            if (rule["domain"] is JsonArray domains)
                foreach (var domain in domains) rules.Add($"DOMAIN-SUFFIX,{Suffix(domain, label)},{target}");
            if (rule["ip"] is JsonArray ips)
                foreach (var ip in ips.Select(i => i!.ToString()))
                    rules.Add(ip.StartsWith("geoip:") ? $"GEOIP,{ip[6..].ToUpperInvariant()},{target}" : $"{(ip.Contains(':') ? "IP-CIDR6" : "IP-CIDR")},{ip},{target},no-resolve");
        }
        rules.Add("MATCH,proxy");

        var endpoint = Endpoint(proxy, label);
        var stream = proxy["streamSettings"] as JsonObject;
        var node = new JsonObject { ["name"] = "proxy", ["server"] = endpoint["address"]?.ToString(), ["port"] = endpoint["port"]?.GetValue<int>(), ["udp"] = true };
        var serverNameKey = "servername";
        switch (proxy["protocol"]?.ToString())
        {
            case "vless":
                var vlessUser = endpoint["users"]![0]!;
                node["type"] = "vless";
                node["uuid"] = vlessUser["id"]?.ToString();
                if (vlessUser["flow"]?.ToString() is { Length: > 0 } flow) node["flow"] = flow;
                break;
            case "vmess":
                var vmessUser = endpoint["users"]![0]!;
                node["type"] = "vmess";
                node["uuid"] = vmessUser["id"]?.ToString();
                node["alterId"] = vmessUser["alterId"]?.GetValue<int>() ?? 0;
                node["cipher"] = vmessUser["security"]?.ToString() ?? "auto";
                break;
            case "trojan":
                node["type"] = "trojan";
                node["password"] = endpoint["password"]?.ToString();
                serverNameKey = "sni";
                break;
            case "shadowsocks":
                node["type"] = "ss";
                node["cipher"] = endpoint["method"]?.ToString();
                node["password"] = endpoint["password"]?.ToString();
                if (endpoint["lumenPlugin"]?.ToString() is { Length: > 0 } plugin) MihomoPlugin(node, plugin, label);
                break;
            case "hysteria":
                node["type"] = "hysteria2";
                node["password"] = stream?["hysteriaSettings"]?["auth"]?.ToString();
                if (Salamander(stream) is { } obfsPassword) { node["obfs"] = "salamander"; node["obfs-password"] = obfsPassword; }
                serverNameKey = "sni";
                break;
            case "tuic":
                node["type"] = "tuic";
                node["uuid"] = endpoint["uuid"]?.ToString();
                node["password"] = endpoint["password"]?.ToString();
                node["congestion-controller"] = endpoint["congestion_control"]?.ToString() ?? "cubic";
                node["udp-relay-mode"] = endpoint["udp_relay_mode"]?.ToString() ?? "native";
                if (endpoint["zero_rtt_handshake"] is { } zeroRtt) node["reduce-rtt"] = zeroRtt.GetValue<bool>();
                serverNameKey = "sni";
                break;
            default:
                throw Unsupported(label, $"протокол {proxy["protocol"]}");
        }

        var security = stream?["security"]?.ToString() ?? "none";
        if (security is "tls" or "reality")
        {
            var source = stream![security == "tls" ? "tlsSettings" : "realitySettings"] as JsonObject ?? new JsonObject();
            if (node["type"]?.ToString() is "vless" or "vmess") node["tls"] = true;
            node[serverNameKey] = source["serverName"]?.ToString();
            if (source["allowInsecure"]?.GetValue<bool>() == true) node["skip-cert-verify"] = true;
            if (source["alpn"] is JsonArray alpn) node["alpn"] = alpn.DeepClone();
            if (source["fingerprint"]?.ToString() is { Length: > 0 } fingerprint) node["client-fingerprint"] = fingerprint;
            if (source["lumenCertificatePin"]?.ToString() is { Length: > 0 } pin) node["fingerprint"] = pin;
            if (security == "reality")
                node["reality-opts"] = new JsonObject { ["public-key"] = source["publicKey"]?.ToString(), ["short-id"] = source["shortId"]?.ToString() };
        }
        else if (security != "none") throw Unsupported(label, $"безопасность {security}");

        if (Transport(stream, label) is { } t)
        {
            if (t.Network == "grpc")
            {
                node["network"] = "grpc";
                node["grpc-opts"] = new JsonObject { ["grpc-service-name"] = t.Path };
            }
            else
            {
                node["network"] = "ws";
                var options = new JsonObject { ["path"] = t.Path, ["headers"] = new JsonObject { ["Host"] = t.Host } };
                if (t.Network == "httpupgrade") options["v2ray-http-upgrade"] = true;
                node["ws-opts"] = options;
            }
        }

        return new JsonObject
        {
            ["mixed-port"] = port,
            ["allow-lan"] = false,
            ["bind-address"] = "127.0.0.1",
            ["mode"] = "rule",
            ["log-level"] = "warning",
            ["proxies"] = new JsonArray(node),
            ["rules"] = rules,
        };
    }

    /// <summary>
    /// SIP003 "name;key=value;flag" as Mihomo's plugin and plugin-opts.
    /// </summary>
    private static void MihomoPlugin(JsonObject node, string plugin, string label)
    {
        var parts = plugin.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var options = parts.Skip(1).Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length == 2 ? p[1] : "");
        var opts = new JsonObject();
        switch (parts.FirstOrDefault())
        {
            case "obfs-local" or "simple-obfs":
                node["plugin"] = "obfs";
                opts["mode"] = options.GetValueOrDefault("obfs", "http");
                if (options.TryGetValue("obfs-host", out var obfsHost)) opts["host"] = obfsHost;
                break;
            case "v2ray-plugin":
                node["plugin"] = "v2ray-plugin";
                opts["mode"] = options.GetValueOrDefault("mode", "websocket");
                if (options.TryGetValue("host", out var host)) opts["host"] = host;
                if (options.TryGetValue("path", out var path)) opts["path"] = path;
                if (options.ContainsKey("tls")) opts["tls"] = true;
                break;
            default:
                throw Unsupported(label, $"плагин {parts.FirstOrDefault()}");
        }
        node["plugin-opts"] = opts;
    }

    private static JsonObject Endpoint(JsonObject proxy, string label) =>
        Subscription.XraySubscriptionParser.Endpoint(proxy) ?? throw Unsupported(label, "узел без адреса");

    private static string? Salamander(JsonObject? stream) =>
        stream?["finalmask"]?["udp"] is JsonArray masks && masks.OfType<JsonObject>().FirstOrDefault(m => m["type"]?.ToString() == "salamander") is { } mask
            ? mask["settings"]?["password"]?.ToString()
            : null;

    /// <summary>
    /// The ws, httpupgrade or grpc transport with its path (or service name) and host; null for
    /// plain TCP and for the QUIC-based protocols.
    /// </summary>
    private static (string Network, string Path, string Host)? Transport(JsonObject? stream, string label)
    {
        var network = stream?["network"]?.ToString() ?? "tcp";
        switch (network)
        {
            case "tcp" or "raw":
                if (stream?["tcpSettings"]?["header"]?["type"]?.ToString() is { } header && header != "none") throw Unsupported(label, $"TCP-заголовок {header}");
                return null;
            case "hysteria":
                return null;
            case "ws" or "httpupgrade":
                var settings = stream![network + "Settings"];
                return (network, settings?["path"]?.ToString() ?? "/", settings?["host"]?.ToString() ?? "");
            case "grpc":
                return (network, stream!["grpcSettings"]?["serviceName"]?.ToString() ?? "", "");
            default:
                throw Unsupported(label, $"транспорт {network}");
        }
    }

    private static string Suffix(JsonNode? domain, string label)
    {
        var text = domain?.ToString() ?? "";
        return text.StartsWith("domain:") ? text[7..] : throw Unsupported(label, $"правило {text}");
    }

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    private static ArgumentException ProcessRules(string label) =>
        new($"{label} не поддерживает исключения по процессам в общей схеме. Используйте Xray или уберите исключения.");

    private static ArgumentException Unsupported(string label, string what) =>
        new($"{label} не поддерживает {what} этого сервера. Выберите Авто или Xray.");
}
