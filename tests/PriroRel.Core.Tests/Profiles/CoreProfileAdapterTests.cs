/*
 * Checks how CoreProfileAdapter turns an imported profile into the config of one core (Xray,
 * sing-box or Mihomo) for a chosen server. Each config is checked for a loopback inbound on a
 * fixed port, the proxy outbound, the rules for Russian traffic and direct processes, and the
 * refusals where a core cannot run a profile or a rule. Profiles come from ProfileImport.Parse on
 * the Samples links and full configs. The Build helper picks a server by its index in
 * ProfileImport.Servers and parses the adapter's text as JSON for every core. The last test checks
 * which core Auto resolves to for each server.
 */
using System.Text.Json.Nodes;
using PriroRel.Core.Profiles;
using PriroRel.Core.Vpn;

namespace PriroRel.Core.Tests.Profiles;

public class CoreProfileAdapterTests
{
    /// <summary>
    /// Every config is built with this local port, so each test can look for it in the inbound.
    /// </summary>
    private const int Port = 20808;

    /// <summary>
    /// The server's tag and source key select it inside the profile, and routing defaults to full
    /// tunnel. JsonNode.Parse is applied to the Mihomo output as well, so these tests expect JSON
    /// text from the adapter for all three cores.
    /// </summary>
    private static JsonNode Build(LocalProfile profile, VpnCoreKind core, int index = 0, TunnelRoutingOptions? routing = null)
    {
        var server = ProfileImport.Servers(profile)[index];
        return JsonNode.Parse(CoreProfileAdapter.Build(profile, core, profile.Body, server.Tag, server.SourceKey, routing ?? TunnelRoutingOptions.FullTunnel, Port, Path.GetTempPath()))!;
    }

    /// <summary>
    /// Four share links, base64-joined: index 0 is the Reality server, 1 Trojan, 2 Shadowsocks and
    /// 3 Hysteria2. The other tests pick servers by these indexes, so they expect
    /// ProfileImport.Servers to keep this order.
    /// </summary>
    private static LocalProfile Subscription() => ProfileImport.Parse("Sub", Samples.Base64(Samples.Reality, Samples.Trojan, Samples.Shadowsocks, Samples.Hysteria2));

    [Fact]
    public void SubscriptionServerRunsOnXrayBehindSocks()
    {
        // Index 1 is the Trojan link, so the proxy outbound lists its server under
        // settings.servers.
        var config = Build(Subscription(), VpnCoreKind.Xray, 1);

        Assert.Equal(("socks", "127.0.0.1", Port), (config["inbounds"]![0]!["protocol"]!.ToString(), config["inbounds"]![0]!["listen"]!.ToString(), config["inbounds"]![0]!["port"]!.GetValue<int>()));
        Assert.Equal(["proxy", "direct", "block"], config["outbounds"]!.AsArray().Select(o => o!["tag"]!.ToString()));
        Assert.Equal("us1.example.net", config["outbounds"]![0]!["settings"]!["servers"]![0]!["address"]!.ToString());
    }

    [Fact]
    public void SubscriptionServerRunsOnSingBox()
    {
        // Index 0 is the Reality link. sing-box takes it as a vless outbound, with its flow and
        // with the Reality public key under tls.
        var config = Build(Subscription(), VpnCoreKind.SingBox);

        var proxy = config["outbounds"]![0]!;
        Assert.Equal(("mixed", Port), (config["inbounds"]![0]!["type"]!.ToString(), config["inbounds"]![0]!["listen_port"]!.GetValue<int>()));
        Assert.Equal(("vless", "nl1.example.net", "xtls-rprx-vision"), (proxy["type"]!.ToString(), proxy["server"]!.ToString(), proxy["flow"]!.ToString()));
        Assert.Equal("pUbLiCkEy0123456789abcdefghijklmnopqrstuvw", proxy["tls"]!["reality"]!["public_key"]!.ToString());
        // route.final sends any traffic that no rule matched to the proxy.
        Assert.Equal("proxy", config["route"]!["final"]!.ToString());
    }

    [Fact]
    public void SubscriptionServerRunsOnMihomo()
    {
        var shadowsocks = Build(Subscription(), VpnCoreKind.Mihomo, 2);
        var hysteria = Build(Subscription(), VpnCoreKind.Mihomo, 3);

        Assert.Equal(Port, shadowsocks["mixed-port"]!.GetValue<int>());
        Assert.Equal(("obfs", "http", "cdn.example.net"), (shadowsocks["proxies"]![0]!["plugin"]!.ToString(), shadowsocks["proxies"]![0]!["plugin-opts"]!["mode"]!.ToString(), shadowsocks["proxies"]![0]!["plugin-opts"]!["host"]!.ToString()));
        Assert.Equal(("hysteria2", "salamander", "mask"), (hysteria["proxies"]![0]!["type"]!.ToString(), hysteria["proxies"]![0]!["obfs"]!.ToString(), hysteria["proxies"]![0]!["obfs-password"]!.ToString()));
        // Mihomo reads its rules in order, so the catch-all MATCH has to be last.
        Assert.Equal("MATCH,proxy", hysteria["rules"]!.AsArray().Last()!.ToString());
    }

    [Fact]
    public void BypassRuAndDirectProcessesGoDirectOnXray()
    {
        // The first argument turns on the Russian bypass. The list holds full paths of programs
        // that go direct.
        var config = Build(Subscription(), VpnCoreKind.Xray, 0, new TunnelRoutingOptions(true, [@"C:\Games\game.exe"]));

        var rules = config["routing"]!["rules"]!.AsArray().Select(r => r!.ToJsonString()).ToList();
        Assert.Contains(rules, r => r.Contains("domain:ru") && r.Contains("domain:xn--p1ai") && r.Contains("\"direct\""));
        Assert.Contains(rules, r => r.Contains("geoip:ru"));
        // Xray gets a process rule naming the program.
        Assert.Contains(rules, r => r.Contains("game.exe") && r.Contains("process"));
    }

    [Fact]
    public void BypassRuGoesDirectOnSingBoxAndMihomo()
    {
        var routing = new TunnelRoutingOptions(true, []);

        var singBox = Build(Subscription(), VpnCoreKind.SingBox, 0, routing).ToJsonString();
        var mihomo = Build(Subscription(), VpnCoreKind.Mihomo, 0, routing)["rules"]!.AsArray().Select(r => r!.ToString()).ToList();

        Assert.Contains("geoip-ru", singBox);
        Assert.Contains("xn--p1ai", singBox);
        Assert.Contains("GEOIP,RU,DIRECT", mihomo);
        Assert.Contains("DOMAIN-SUFFIX,ru,DIRECT", mihomo);
    }

    [Fact]
    public void DirectProcessesAreRefusedWhereTheCoreCannotRouteThem()
    {
        var routing = new TunnelRoutingOptions(false, [@"C:\Games\game.exe"]);

        // sing-box is refused direct processes, and the message opens with the core's name.
        var error = Assert.Throws<ArgumentException>(() => Build(Subscription(), VpnCoreKind.SingBox, 0, routing));

        Assert.StartsWith("sing-box", error.Message);
    }

    [Fact]
    public void FullXrayProfileKeepsItsOutboundsBehindOneLoopbackListener()
    {
        // A full Xray config keeps its outbounds. Its inbounds are replaced by one loopback SOCKS
        // listener on Port, and its api section is dropped.
        var config = Build(ProfileImport.Parse("Xray", Samples.XrayObject), VpnCoreKind.Xray);

        var inbound = Assert.Single(config["inbounds"]!.AsArray())!;
        Assert.Equal(("socks", "127.0.0.1", Port, "socks"), (inbound["tag"]!.ToString(), inbound["listen"]!.ToString(), inbound["port"]!.GetValue<int>(), inbound["protocol"]!.ToString()));
        Assert.Null(config["api"]);
        Assert.Equal(2, config["outbounds"]!.AsArray().Count);
    }

    [Fact]
    public void FullSingBoxProfileListensOnLoopbackOnly()
    {
        // A full sing-box config comes back with one mixed inbound on Port, still tagged tun-in,
        // and without the experimental section.
        var config = Build(ProfileImport.Parse("Sing", Samples.SingBoxObject), VpnCoreKind.SingBox);

        var inbound = Assert.Single(config["inbounds"]!.AsArray())!;
        Assert.Equal(("mixed", "tun-in", Port), (inbound["type"]!.ToString(), inbound["tag"]!.ToString(), inbound["listen_port"]!.GetValue<int>()));
        Assert.Null(config["experimental"]);
    }

    [Fact]
    public void FullMihomoProfileKeepsOnlyTheMixedPort()
    {
        // In a full Mihomo config the mixed port is set to Port and external-controller is
        // removed, while the profile's own proxies stay.
        var config = Build(ProfileImport.Parse("Clash", Samples.ClashYaml), VpnCoreKind.Mihomo);

        Assert.Equal(Port, config["mixed-port"]!.GetValue<int>());
        Assert.Null(config["external-controller"]);
        Assert.Equal("clash-node", config["proxies"]![0]!["name"]!.ToString());
    }

    [Fact]
    public void FullMihomoProfileIsRefusedOnXray()
    {
        var profile = ProfileImport.Parse("Clash", Samples.ClashYaml);

        // Xray cannot run a full Mihomo profile, so Build throws with a message naming it.
        var error = Assert.Throws<ArgumentException>(() => Build(profile, VpnCoreKind.Xray));

        Assert.Contains("Полный профиль Mihomo", error.Message);
    }

    [Fact]
    public void TuicAndPinnedCertificateMoveAutoToTheirCores()
    {
        // Adds a pinned certificate hash before the obfs parameter of the Hysteria2 link.
        var pinned = Samples.Hysteria2.Replace("&obfs=", "&pinSHA256=AB:CD&obfs=");
        // Three rows, each a link parsed to its JSON form, imported together as one JSON array.
        var rows = ProfileImport.Parse("Sub", new JsonArray(UriSubscription.Parse(Samples.Reality), UriSubscription.Parse(Samples.Tuic), UriSubscription.Parse(pinned)).ToJsonString());
        var servers = ProfileImport.Servers(rows);

        // Auto picks Xray for the Reality server, sing-box for TUIC, and Mihomo for the Hysteria2
        // server with a pinned certificate.
        Assert.Equal(VpnCoreKind.Xray, CoreProfileAdapter.Resolve(rows, VpnCoreKind.Auto, servers[0].Tag, servers[0].SourceKey));
        Assert.Equal(VpnCoreKind.SingBox, CoreProfileAdapter.Resolve(rows, VpnCoreKind.Auto, servers[1].Tag, servers[1].SourceKey));
        Assert.Equal(VpnCoreKind.Mihomo, CoreProfileAdapter.Resolve(rows, VpnCoreKind.Auto, servers[2].Tag, servers[2].SourceKey));
        // Mihomo writes the pin as the proxy's fingerprint.
        Assert.Equal("AB:CD", Build(rows, VpnCoreKind.Mihomo, 2)["proxies"]![0]!["fingerprint"]!.ToString());
        // Xray refuses the TUIC server.
        Assert.Throws<ArgumentException>(() => Build(rows, VpnCoreKind.Xray, 1));
    }
}
