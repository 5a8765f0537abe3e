using System.Text.Json.Nodes;
using PriroRel.Core.Api;
using PriroRel.Core.Profiles;
using PriroRel.Core.Subscription;

namespace PriroRel.Core.Tests.Profiles;

public class ProfileImportTests
{
    [Theory]
    [InlineData(Samples.Reality, "Netherlands-1", "nl1.example.net", 443, "VLESS", "Reality")]
    [InlineData(Samples.Trojan, "USA Trojan", "us1.example.net", 8443, "Trojan", "WS · TLS")]
    [InlineData(Samples.Shadowsocks, "Shadow", "ss.example.net", 8388, "Shadowsocks", "")]
    [InlineData(Samples.Hysteria2, "Finland Hy2", "hy.example.net", 443, "Hysteria2", "TLS")]
    [InlineData(Samples.Tuic, "Germany TUIC", "tuic.example.net", 443, "TUIC", "TLS")]
    public void ShareLinkOfEachSchemeListsItsServer(string link, string tag, string host, int port, string protocol, string route)
    {
        var profile = ProfileImport.Parse("Link", link);

        var server = Assert.Single(ProfileImport.Servers(profile));
        Assert.Equal(ProfileFormat.XraySubscription, profile.Format);
        Assert.Equal((tag, host, port, protocol, route), (server.Tag, server.Host, server.Port, server.ProtocolLabel, server.RouteLabel));
    }

    [Fact]
    public void VmessLinkListsItsServer()
    {
        var server = Assert.Single(ProfileImport.Servers(ProfileImport.Parse("VMess", Samples.Vmess)));

        Assert.Equal(("Poland VMess", "pl.example.net", "VMess · gRPC · TLS"), (server.Tag, server.Host, server.DisplayLabel));
    }

    [Fact]
    public void TagThatNamesNoCountryGroupsUnknown()
    {
        var servers = ProfileImport.Servers(ProfileImport.Parse("Arrow", Samples.Reality.Replace("#Netherlands-1", "#→")));

        var group = Assert.Single(CountryInfo.GroupServers(servers.Select(CountryInfo.WithTagGuess)));
        Assert.Equal(("", "XX"), (group.Country, group.CountryCode));
    }

    [Fact]
    public void Base64SubscriptionListsEveryLinkWithStableKeys()
    {
        var profile = ProfileImport.Parse("Sub", Samples.Base64(Samples.Reality, Samples.Trojan, Samples.Hysteria2));

        var servers = ProfileImport.Servers(profile);
        Assert.Equal(["Netherlands-1", "USA Trojan", "Finland Hy2"], servers.Select(s => s.Tag));
        Assert.Equal(3, servers.Select(s => s.Id).Distinct().Count());
        Assert.Equal(servers.Select(s => s.SourceKey), ProfileImport.Servers(ProfileImport.Parse("Again", Samples.Base64(Samples.Reality, Samples.Trojan, Samples.Hysteria2))).Select(s => s.SourceKey));
    }

    [Fact]
    public void VlessOnlySubscriptionKeepsItsTextAndListsServers()
    {
        var body = Samples.Base64(Samples.Reality, Samples.Reality.Replace("nl1.", "nl2.").Replace("-1", "-2"));

        var profile = ProfileImport.Parse("Vless", body);

        Assert.Equal(body, profile.Body);
        Assert.Equal(["nl1.example.net", "nl2.example.net"], ProfileImport.Servers(profile).Select(s => s.Host));
    }

    [Fact]
    public void JsonArraySubscriptionListsRows()
    {
        var rows = new JsonArray(UriSubscription.Parse(Samples.Trojan), UriSubscription.Parse(Samples.Tuic)).ToJsonString();

        var servers = ProfileImport.Servers(ProfileImport.Parse("Rows", rows));

        Assert.Equal(["USA Trojan", "Germany TUIC"], servers.Select(s => s.Tag));
    }

    [Theory]
    [InlineData(Samples.XrayObject, ProfileFormat.XrayConfig, "xray.example.net", "Xray")]
    [InlineData(Samples.SingBoxObject, ProfileFormat.SingBox, "sb.example.net", "sing-box")]
    [InlineData(Samples.ClashYaml, ProfileFormat.Mihomo, "clash.example.net", "Mihomo")]
    [InlineData(Samples.AmneziaWg, ProfileFormat.AmneziaWG, "awg.example.net", "AmneziaWG 3.1")]
    public void FullProfileListsOneEntryForItsHost(string body, ProfileFormat format, string host, string label)
    {
        var profile = ProfileImport.Parse("Full", body);

        var server = Assert.Single(ProfileImport.Servers(profile));
        Assert.Equal((format, host, label), (profile.Format, server.Host, server.ProtocolLabel));
    }

    [Fact]
    public void ClashYamlBecomesJsonWithCoreSchemaScalars()
    {
        var root = JsonNode.Parse(ProfileImport.Parse("Clash", Samples.ClashYaml).Body)!;

        var proxy = root["proxies"]![0]!;
        Assert.Equal(8388, proxy["port"]!.GetValue<long>());
        Assert.Equal("8388", proxy["password"]!.GetValue<string>());
        Assert.True(proxy["udp"]!.GetValue<bool>());
    }

    [Fact]
    public void PlaceholderSubscriptionIsRefused()
    {
        var link = Samples.Trojan.Replace("us1.example.net:8443", "0.0.0.0:443").Replace("#USA Trojan", "#subscription expired");

        var error = Assert.Throws<LumenApiException>(() => ProfileImport.Parse("Sub", Samples.Base64(Samples.Reality, link)));

        Assert.Contains("ограничена или отключена", error.Message);
    }

    [Fact]
    public void UnparseableLinkNamesItsLine()
    {
        var error = Assert.Throws<ArgumentException>(() => ProfileImport.Parse("Sub", Samples.Base64(Samples.Trojan, "trojan://@broken", Samples.Tuic)));

        Assert.Contains("узел 2", error.Message);
    }

    [Fact]
    public void JsonArrayWithRowThatYieldsNoServerIsRefused()
    {
        var rows = new JsonArray(UriSubscription.Parse(Samples.Trojan), new JsonObject { ["remarks"] = "direct only", ["outbounds"] = new JsonArray(new JsonObject { ["protocol"] = "freedom" }) });

        var error = Assert.Throws<ArgumentException>(() => ProfileImport.Parse("Rows", rows.ToJsonString()));

        Assert.Contains("Часть JSON-узлов не распознана", error.Message);
    }

    [Theory]
    [InlineData("base: &b {server: a.example.net}\nproxies:\n  - *b\n", "Якоря")]
    [InlineData("- proxies\n- rules\n", "словарь")]
    [InlineData("proxies: []\n---\nproxies: []\n", "один документ")]
    [InlineData("proxies: [a\n", "Некорректный YAML")]
    public void UnsafeOrBrokenYamlIsRefused(string yaml, string message)
    {
        var error = Assert.Throws<ArgumentException>(() => SafeYaml.Parse(yaml));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void ProcessRuleInMihomoProfileIsRefused()
    {
        var yaml = Samples.ClashYaml.Replace("  - MATCH,clash-node", "  - PROCESS-NAME,game.exe,DIRECT\n  - MATCH,clash-node");

        Assert.Throws<ArgumentException>(() => ProfileImport.Parse("Clash", yaml));
    }
}
