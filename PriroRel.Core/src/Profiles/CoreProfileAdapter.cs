/*
 * Decides which proxy core runs a stored profile, checks imported profiles before launch, lists
 * the server hosts they reach, and rewrites them into a config that listens only on a given
 * loopback port. Resolve picks the core from the profile format, the user's request and, for
 * JSON-array Xray subscriptions, the selected server's outbound. Validate rejects local file
 * references, process-based rules and non-HTTPS providers. Build calls Resolve and Validate itself
 * for native profiles. It then either converts a generated Xray config for another core or patches
 * a native profile in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroRel.Core.Profiles;

public static class CoreProfileAdapter
{
    public static string Label(VpnCoreKind kind) => kind switch { VpnCoreKind.Xray => "Xray", VpnCoreKind.Mihomo => "Mihomo", VpnCoreKind.SingBox => "sing-box", VpnCoreKind.AmneziaWG => "AmneziaWG 3.1", _ => "Авто" };
    public static string Accent(VpnCoreKind kind) => kind switch { VpnCoreKind.Mihomo => "#A78BFA", VpnCoreKind.SingBox => "#5EEAD4", VpnCoreKind.AmneziaWG => "#F59E0B", _ => "#38BDF8" };
    /// <summary>
    /// Auto has no executable and throws here, so callers need a resolved core first.
    /// </summary>
    public static string Executable(VpnCoreKind kind) => kind switch { VpnCoreKind.Mihomo => "mihomo.exe", VpnCoreKind.SingBox => "sing-box.exe", VpnCoreKind.Xray => "xray.exe", VpnCoreKind.AmneziaWG => "lumen-awg.exe", _ => throw new ArgumentException("Сначала выберите ядро.") };
    /// <summary>
    /// Any format not listed here, including XraySubscription, maps to Xray.
    /// </summary>
    public static VpnCoreKind NativeCore(LocalProfile profile) => profile.Format switch { ProfileFormat.Mihomo => VpnCoreKind.Mihomo, ProfileFormat.SingBox => VpnCoreKind.SingBox, ProfileFormat.AmneziaWG => VpnCoreKind.AmneziaWG, _ => VpnCoreKind.Xray };
    /// <summary>
    /// Starts from the profile's native core, lets an explicit request override it, and under Auto
    /// may switch a subscription row to another core. Native full profiles must end on their own
    /// core.
    /// </summary>
    public static VpnCoreKind Resolve(LocalProfile profile, VpnCoreKind requested, string? selectedTag = null, string? sourceKey = null)
    {
        var native = profile is null ? VpnCoreKind.Xray : NativeCore(profile);
        var resolved = requested == VpnCoreKind.Auto ? native : requested;
        // This check applies even when AmneziaWG is requested explicitly, because only a native
        // .conf profile can run on it.
        if (resolved == VpnCoreKind.AmneziaWG && profile?.Format != ProfileFormat.AmneziaWG)
            throw new ArgumentException("AmneziaWG требует родной .conf-профиль. VLESS/Clash-подписку нельзя превратить в AmneziaWG.");
        // Row selection runs only under Auto for a JSON-array subscription. Without a sourceKey it
        // matches "remarks" to selectedTag. With one, it parses each row alone and compares the
        // first server's SourceKey. With no match it falls back to the first row.
        if (requested == VpnCoreKind.Auto && profile is not null && profile.Format == ProfileFormat.XraySubscription && profile.Body.TrimStart().StartsWith('[') &&
            JsonNode.Parse(profile.Body)!.AsArray().OfType<JsonObject>().ToArray() is { } rows &&
            ((sourceKey is null ? rows.FirstOrDefault(r => selectedTag is not null && r["remarks"]?.ToString() == selectedTag) :
              rows.FirstOrDefault(r => Subscription.XraySubscriptionParser.ParseServers(new JsonArray(r.DeepClone()).ToJsonString()).FirstOrDefault()?.SourceKey == sourceKey)) ?? rows.FirstOrDefault()) is { } row)
        {
            var outbounds = row["outbounds"] as JsonArray;
            // Skips local and utility protocols, so the first remaining outbound is taken as the
            // real proxy.
            var proxy = outbounds?.OfType<JsonObject>().FirstOrDefault(p => p["protocol"]?.ToString() is not ("freedom" or "blackhole" or "dns" or "socks" or "http"));
            if (proxy?["protocol"]?.ToString() == "tuic") resolved = VpnCoreKind.SingBox;
            // This runs after the TUIC check, so an outbound that is both TUIC and
            // certificate-pinned resolves to Mihomo.
            if (proxy?["streamSettings"]?["tlsSettings"]?["lumenCertificatePin"] is not null) resolved = VpnCoreKind.Mihomo;
        }
        // Subscriptions are exempt here. A Mihomo profile asked to run on SingBox throws, while
        // Auto or Mihomo passes.
        if (profile is not null && profile.Format != ProfileFormat.XraySubscription && resolved != native) throw new ArgumentException($"Полный профиль {Label(native)} нельзя без потерь запустить через {Label(resolved)}. Выберите Авто или {Label(native)}.");
        return resolved;
    }
    public static void Validate(LocalProfile profile)
    {
        if (profile.Format == ProfileFormat.AmneziaWG) { AmneziaConfig.Validate(profile.Body); return; }
        // Array subscriptions only get the recursive file-reference check. Other subscription
        // bodies are not inspected here.
        if (profile.Format == ProfileFormat.XraySubscription && profile.Body.TrimStart().StartsWith('[')) ValidateReferences(JsonNode.Parse(profile.Body));
        if (profile.Format == ProfileFormat.XraySubscription) return;
        // Depth is capped at 48 nesting levels. A root that is not a JSON object is rejected.
        var root = JsonNode.Parse(profile.Body, documentOptions: new() { MaxDepth = 48 }) as JsonObject ?? throw new ArgumentException("Некорректная конфигурация.");
        RejectLocalFileReferences(root);
        if (profile.Format is ProfileFormat.Mihomo or ProfileFormat.SingBox) RejectProcessRules(root);
        // Each Mihomo proxy or rule provider must be type "http" with an absolute https URL and no
        // user info; anything else throws.
        if (profile.Format == ProfileFormat.Mihomo) foreach (var key in new[] { "proxy-providers", "rule-providers" })
            if (root[key] is JsonObject providers) foreach (var provider in providers.Select(p => p.Value).OfType<JsonObject>())
                if (Text(provider, "type") != "http" || !Uri.TryCreate(Text(provider, "url"), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo))
                    throw new ArgumentException("Провайдеры профиля должны использовать HTTPS, а не локальные файлы.");
    }
    static void RejectLocalFileReferences(JsonNode? node)
    {
        // Matches these key names at any depth, whatever their values, so even an empty path
        // string is rejected.
        if (node is JsonObject o) { foreach (var p in o) { if (p.Key is "certificateFile" or "keyFile" or "caFile" or "script" or "certificate_path" or "certificate-file" or "private_key_path" or "private-key-file" or "key_path" or "exec") throw new ArgumentException("Ссылки на локальные сертификаты, ключи и скрипты в импортированном профиле запрещены."); RejectLocalFileReferences(p.Value); } }
        else if (node is JsonArray a) foreach (var item in a) RejectLocalFileReferences(item);
    }
    internal static void ValidateReferences(JsonNode? node) => RejectLocalFileReferences(node);
    /// <summary>
    /// Covers the top-level rules list and the route.rules list. A missing node is null and passes.
    /// </summary>
    static void RejectProcessRules(JsonObject root) { RejectProcessRulesNode(root["rules"]); RejectProcessRulesNode(root["route"]?["rules"]); }
    public static IReadOnlyList<string> ServerHosts(LocalProfile profile)
    {
        // AmneziaConfig.Validate is used here for its return value, the host list.
        if (profile.Format == ProfileFormat.AmneziaWG) return AmneziaConfig.Validate(profile.Body);
        // Subscription hosts are deduplicated case-insensitively but are not subject to the 128
        // limit below.
        if (profile.Format == ProfileFormat.XraySubscription) return ProfileImport.Servers(profile).Select(s => s.Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static void Walk(JsonNode? node, ref HashSet<string> result)
        {
            // A "server" or "address" key counts only when its value is a string that
            // CheckHostName accepts. Any "url" key contributes the host of an absolute URI.
            // Recursion continues into every value either way.
            if (node is JsonObject o) { foreach (var p in o) { if (p.Key is "server" or "address" && p.Value is JsonValue v && v.TryGetValue<string>(out var h) && Uri.CheckHostName(h) != UriHostNameType.Unknown) result.Add(h); if (p.Key == "url" && Uri.TryCreate(p.Value?.ToString(), UriKind.Absolute, out var u)) result.Add(u.Host); Walk(p.Value, ref result); } }
            else if (node is JsonArray a) foreach (var item in a) Walk(item, ref result);
        }
        Walk(JsonNode.Parse(profile.Body), ref hosts);
        // The count is of distinct hosts ignoring case, so 129 different servers throw but
        // repeated names do not.
        if (hosts.Count > 128) throw new ArgumentException("Профиль содержит слишком много адресов для безопасного обхода туннеля.");
        return hosts.ToList();
    }
    public static string Build(LocalProfile? profile, VpnCoreKind core, string body, string tag, string? sourceKey, Vpn.TunnelRoutingOptions routing, int port, string sessionDir)
    {
        // The AmneziaWG path refuses PriroRel's own routing options, since the profile's
        // AllowedIPs decide routing.
        if (core == VpnCoreKind.AmneziaWG) { if (profile?.Format != ProfileFormat.AmneziaWG) throw new ArgumentException("Импортируйте родной AmneziaWG .conf-профиль."); Resolve(profile, core); Validate(profile); if (routing.BypassRuDirect || routing.DirectProcesses.Count > 0) throw new ArgumentException("AmneziaWG использует AllowedIPs профиля. Отключите дополнительные маршруты PriroRel."); return AmneziaConfig.Launch(profile.Body, port); }
        if (profile is null || profile.Format == ProfileFormat.XraySubscription)
        {
            // Used both when there is no stored profile and for subscriptions, with the raw body
            // and the chosen tag or sourceKey.
            var config = Vpn.XrayConfigBuilder.BuildRunnableConfig(body, tag, sourceKey, routing, port);
            ValidateReferences(JsonNode.Parse(config));
            // Only a plain Xray launch checks the outbound tagged "proxy" for features it cannot
            // carry. Other cores receive the converted config.
            if (core == VpnCoreKind.Xray && JsonNode.Parse(config)!["outbounds"]!.AsArray().First(o => o?["tag"]?.ToString() == "proxy") is { } proxy)
            {
                if (proxy["protocol"]?.ToString() == "tuic") throw new ArgumentException("TUIC работает через Mihomo/sing-box. Выберите Авто.");
                // Only the first entry under settings.servers is checked for a SIP003 plugin.
                if (proxy["streamSettings"]?["tlsSettings"]?["lumenCertificatePin"] is not null || proxy["settings"]?["servers"]?[0]?["lumenPlugin"] is not null) throw new ArgumentException("Закрепление сертификата или SIP003-плагин требует родного профиля другого ядра.");
            }
            return core == VpnCoreKind.Xray ? config : ProxyCoreConverter.Convert(config, core, port);
        }
        Resolve(profile, core); Validate(profile);
        // Native profiles keep their own rules, so bypass or per-process routing options must be
        // off.
        if (routing.BypassRuDirect || routing.DirectProcesses.Count > 0) throw new ArgumentException("Полный профиль использует собственные правила. Отключите дополнительную маршрутизацию PriroRel.");
        var root = JsonNode.Parse(profile.Body)!.AsObject();
        if (core == VpnCoreKind.Xray)
        {
            // The first inbound's tag is kept so routing rules that name it still match the
            // replacement socks inbound.
            var inboundTag = (root["inbounds"] as JsonArray)?.FirstOrDefault()?["tag"]?.ToString() ?? "socks-in";
            root["inbounds"] = new JsonArray(new JsonObject { ["tag"] = inboundTag, ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = "socks", ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true } });
            // Removes the API, metrics and observatory sections.
            foreach (var key in new[] { "api", "metrics", "observatory", "burstObservatory" }) root.Remove(key);
            root["log"] = new JsonObject { ["loglevel"] = "warning" };
        }
        else if (core == VpnCoreKind.Mihomo)
        {
            // Removes every listener, controller, UI and auth key, so the only port opened is the
            // mixed-port set next.
            foreach (var key in new[] { "port", "socks-port", "redir-port", "tproxy-port", "listeners", "external-controller", "external-controller-tls", "external-controller-unix", "external-controller-pipe", "external-ui", "external-ui-url", "secret", "authentication" }) root.Remove(key);
            root["mixed-port"] = port; root["allow-lan"] = false; root["bind-address"] = "127.0.0.1"; root["tun"] = new JsonObject { ["enable"] = false }; root["log-level"] = "warning"; root["profile"] = new JsonObject { ["store-selected"] = false, ["store-fake-ip"] = false };
            if (root["dns"] is JsonObject dns) dns.Remove("listen");
            // Provider downloads go into sessionDir under the SHA-256 hex of section name plus
            // provider name. For example, "proxy-providers" plus "main" gives a 64-character name
            // ending in .yaml. Backslashes become forward slashes.
            foreach (var key in new[] { "proxy-providers", "rule-providers" }) if (root[key] is JsonObject providers) foreach (var p in providers) if (p.Value is JsonObject provider) provider["path"] = Path.Combine(sessionDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key + p.Key))) + ".yaml").Replace('\\', '/');
        }
        else
        {
            // Any other core reaching this branch is treated as sing-box. Its inbounds are reduced
            // to one loopback mixed inbound that keeps the first tag.
            var inboundTag = (root["inbounds"] as JsonArray)?.FirstOrDefault()?["tag"]?.ToString() ?? "lumen-in";
            root["inbounds"] = new JsonArray(new JsonObject { ["type"] = "mixed", ["tag"] = inboundTag, ["listen"] = "127.0.0.1", ["listen_port"] = port });
            root.Remove("experimental"); root.Remove("services"); root["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = false };
            // Creates route when absent or not an object before setting auto_detect_interface.
            if (root["route"] is not JsonObject) root["route"] = new JsonObject(); root["route"]!["auto_detect_interface"] = true;
        }
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
    /// <summary>
    /// Returns the fallback when the key is missing or holds JSON null.
    /// </summary>
    internal static string Text(JsonObject obj, string key, string fallback = "") => obj[key]?.ToString() ?? fallback;
    internal static void RejectProcessRulesNode(JsonNode? node)
    {
        if (node is JsonObject o) { foreach (var p in o) { if (p.Key is "process_name" or "process_path" or "process_name_regex" or "process_path_regex" or "package_name" or "user_id") throw new ArgumentException("Процессные правила требуют нативного TUN этого ядра. Используйте доменные/IP-правила либо процессную маршрутизацию Xray."); RejectProcessRulesNode(p.Value); } }
        else if (node is JsonArray a) foreach (var item in a) RejectProcessRulesNode(item);
        else if (node is JsonValue v && v.TryGetValue<string>(out var value) && (value.Contains("PROCESS-", StringComparison.OrdinalIgnoreCase) || value.Contains("IN-NAME,", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Процессные/listener-правила не поддерживаются общей HEV-схемой.");
    }
}
