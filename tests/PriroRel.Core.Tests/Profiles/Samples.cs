using System.Text;

namespace PriroRel.Core.Tests.Profiles;

internal static class Samples
{
    public const string Uuid = "3f1c2a4e-8b7d-4c6e-9a1b-2d3e4f5a6b7c";
    public const string Reality = $"vless://{Uuid}@nl1.example.net:443?type=tcp&security=reality&sni=www.example.com&fp=chrome&pbk=pUbLiCkEy0123456789abcdefghijklmnopqrstuvw&sid=6ba85179&flow=xtls-rprx-vision#Netherlands-1";
    public const string Trojan = "trojan://secret@us1.example.net:8443?type=ws&path=%2Fws&host=cdn.example.net&sni=cdn.example.net#USA Trojan";
    public const string Shadowsocks = "ss://YWVzLTI1Ni1nY206cGFzcw@ss.example.net:8388?plugin=obfs-local%3Bobfs%3Dhttp%3Bobfs-host%3Dcdn.example.net#Shadow";
    public const string Hysteria2 = "hysteria2://authpass@hy.example.net:443?sni=hy.example.net&obfs=salamander&obfs-password=mask#Finland Hy2";
    public const string Tuic = $"tuic://{Uuid}:tuicpass@tuic.example.net:443?sni=tuic.example.net&congestion_control=bbr#Germany TUIC";
    public static readonly string Vmess = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        $$"""{"v":"2","ps":"Poland VMess","add":"pl.example.net","port":"443","id":"{{Uuid}}","aid":"0","net":"grpc","path":"svc","tls":"tls","sni":"pl.example.net"}"""));

    public const string AmneziaWg = """
        [Interface]
        PrivateKey = YWFhYWFhYWFhYWFhYWFhYWFhYWFhYWFhYWFhYWFhYWE=
        Address = 10.8.0.2/32
        DNS = 1.1.1.1
        Jc = 4
        [Peer]
        PublicKey = YmJiYmJiYmJiYmJiYmJiYmJiYmJiYmJiYmJiYmJiYmI=
        AllowedIPs = 0.0.0.0/0
        Endpoint = awg.example.net:51820
        """;

    public const string ClashYaml = """
        mixed-port: 7890
        external-controller: 127.0.0.1:9090
        proxies:
          - name: clash-node
            type: ss
            server: clash.example.net
            port: 8388
            cipher: aes-128-gcm
            password: "8388"
            udp: true
        rules:
          - MATCH,clash-node
        """;

    public const string XrayObject = $$$"""
        {"inbounds":[{"tag":"socks","port":1080,"protocol":"socks"}],
         "outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"xray.example.net","port":443,"users":[{"id":"{{{Uuid}}}","encryption":"none"}]}]}},{"protocol":"freedom","tag":"direct"}],
         "api":{"tag":"api"}}
        """;

    public const string SingBoxObject = $$$"""
        {"inbounds":[{"type":"tun","tag":"tun-in"}],
         "outbounds":[{"type":"vless","tag":"proxy","server":"sb.example.net","server_port":443,"uuid":"{{{Uuid}}}"},{"type":"direct","tag":"direct"}],
         "experimental":{"clash_api":{} } }
        """;

    public static string Base64(params string[] lines) => Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
}
