/*
 * Adapts a core's JSON config for system proxy mode and rejects routing options that this mode
 * cannot honour.
 */
using System.Text.Json.Nodes;
using PriroRel.Core.Profiles;
namespace PriroRel.Core.Vpn;
public static class SystemProxyConfig
{
    public static string WithHttpListener(
        string config,
        VpnCoreKind core,
        int port)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // The port is validated even for other cores, whose configs come back unchanged.
        if (core != VpnCoreKind.Xray) return config;
        JsonObject root = JsonNode.Parse(config)!.AsObject();
        string tag = (root["inbounds"] as JsonArray)?.FirstOrDefault()?["tag"]?.ToString() ?? "lumen-in";
        root["inbounds"] = new JsonArray { new JsonObject {
            ["tag"] = tag,
            ["listen"] = "127.0.0.1",
            ["port"] = port,
            ["protocol"] = "http",
            ["settings"] = new JsonObject { ["allowTransparent"] = false }
        }};
        return root.ToJsonString();
    }
    public static void ValidateRouting(TunnelRoutingOptions options)
    {
        if (options.DirectProcesses.Count > 0)
            throw new ArgumentException("Исключения по процессам работают только в TUN. В режиме системного прокси используйте доменные/IP-правила.");
    }
}
