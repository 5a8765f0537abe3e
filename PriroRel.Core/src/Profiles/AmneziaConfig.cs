/*
 * Checks an AmneziaWG-style INI profile against a fixed set of keys and rules, then turns it into
 * launch JSON or a DNS list. Validate runs each line through Clean and fills one interface
 * dictionary plus up to 32 peer dictionaries. It then checks keys, prefixes, DNS, MTU,
 * header-protection padding and endpoints, and returns the distinct endpoint hosts. Launch and
 * DnsServers call Validate first, so a malformed body throws ArgumentException before any output
 * is built.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PriroRel.Core.Profiles;

public static class AmneziaConfig
{
    /// <summary>
    /// Keys are compared ordinally, so "mtu" is rejected; any key outside these two sets makes
    /// Validate throw.
    /// </summary>
    private static readonly HashSet<string> InterfaceFields = new(StringComparer.Ordinal)
    {
        "PrivateKey","Address","DNS","MTU","ListenPort","Jc","Jmin","Jmax","S1","S2","S3","S4",
        "H1","H2","H3","H4","I1","I2","I3","I4","I5","HeaderProtectionKey","ContentPaddingAddition",
        "RekeyAfterTime","RekeyTimeout","RejectAfterTime","KeepaliveTimeout","MaxHandshakeAttempts",
        "RandomTrailers","DisableCookies"
    };

    private static readonly HashSet<string> PeerFields = new(StringComparer.Ordinal)
    {
        "PublicKey","PresharedKey","Endpoint","AllowedIPs","PersistentKeepalive"
    };

    /// <summary>
    /// Clean blanks BOMs, ";" lines and "#" comments first, so leading comments don't affect the
    /// check.
    /// </summary>
    public static bool IsNative(string body) =>
        body.Split('\n').Select(Clean).FirstOrDefault(line => line.Length > 0) == "[Interface]";

    public static IReadOnlyList<string> Validate(string body)
    {
        if (string.IsNullOrWhiteSpace(body) || Encoding.UTF8.GetByteCount(body) > ProfileImport.MaximumBytes) throw Invalid();
        var iface = new Dictionary<string, string>(StringComparer.Ordinal);
        var peers = new List<Dictionary<string, string>>();
        // Stays null until [Interface], so key lines before it throw; a second [Interface] throws
        // because section is already set.
        Dictionary<string, string>? section = null;
        foreach (var rawLine in body.Split('\n'))
        {
            if (rawLine.Length > 65_536) throw Invalid();
            var line = Clean(rawLine);
            if (line.Length == 0) continue;
            if (line is "[Interface]")
            {
                if (section is not null) throw Invalid();
                section = iface;
                continue;
            }
            if (line is "[Peer]")
            {
                if (section is null || peers.Count >= 32) throw Invalid();
                section = new Dictionary<string, string>(StringComparer.Ordinal);
                peers.Add(section);
                continue;
            }
            var index = line.IndexOf('=');
            // Rejects lines with no '=' or a leading '='. The split is at the first '=', so base64
            // padding survives: "PublicKey = abc=" gives value "abc=".
            if (section is null || index < 1) throw Invalid();
            var key = line[..index].Trim();
            var value = line[(index + 1)..].Trim();
            var allowed = section == iface ? InterfaceFields : PeerFields;
            // TryAdd fails on a repeated key within one section; each peer has its own dictionary,
            // so the same key in two peers is fine.
            if (value.Length == 0 || !allowed.Contains(key) || !section.TryAdd(key, value)) throw new ArgumentException("Неизвестное или повторное поле AmneziaWG. Shell-скрипты и hooks запрещены.");
        }
        // A valid PrivateKey, an Address and at least one peer are mandatory.
        if (!iface.TryGetValue("PrivateKey", out var privateKey) || !Key(privateKey) || !iface.TryGetValue("Address", out var address) || peers.Count == 0) throw Invalid();
        if (address.Split(',').Length > 8) throw Invalid();
        foreach (var raw in address.Split(',')) Prefix(raw);
        if (iface.TryGetValue("DNS", out var dns))
        {
            if (dns.Split(',').Length > 8) throw Invalid();
            foreach (var raw in dns.Split(','))
            {
                if (!IPAddress.TryParse(raw.Trim(), out var ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) throw Invalid();
            }
        }
        if (iface.TryGetValue("MTU", out var mtu) && (!int.TryParse(mtu, out var mtuValue) || mtuValue is < 1280 or > 9000)) throw Invalid();
        if (iface.TryGetValue("HeaderProtectionKey", out var hp))
        {
            if (!Key(hp)) throw Invalid();
            // With a header protection key, all four S paddings must be present and at least 12.
            foreach (var key in new[] { "S1", "S2", "S3", "S4" })
            {
                if (!iface.TryGetValue(key, out var padding) || !int.TryParse(padding, out var size) || size < 12) throw Invalid();
            }
        }
        var endpointHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var peer in peers)
        {
            if (!peer.TryGetValue("PublicKey", out var publicKey) || !Key(publicKey) || !peer.TryGetValue("AllowedIPs", out var allowedIps)) throw Invalid();
            if (peer.TryGetValue("PresharedKey", out var psk) && !Key(psk)) throw Invalid();
            var allowed = allowedIps.Split(','); if (allowed.Length > 256) throw Invalid();
            foreach (var raw in allowed) Prefix(raw);
            if (peer.TryGetValue("Endpoint", out var endpoint))
            {
                if (!Uri.TryCreate("udp://" + endpoint, UriKind.Absolute, out var uri) || uri.Port is < 1 or > 65_535 || uri.Host.Length == 0 || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0 || endpoint.Any(char.IsWhiteSpace) || endpoint.Contains('\\')) throw Invalid();
                // The set ignores case, so two peers using the same host add one entry.
                endpointHosts.Add(uri.DnsSafeHost.Trim('[', ']'));
            }
        }
        // At least one peer must carry an Endpoint, so a non-empty list is returned.
        return endpointHosts.Count > 0 ? endpointHosts.ToArray() : throw new ArgumentException("В клиентском профиле AmneziaWG нужен Endpoint сервера.");
    }

    public static string Launch(string body, int port)
    {
        Validate(body);
        if (port is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // The same port is used for both socks and http.
        return JsonSerializer.Serialize(new { body, socksPort = port, httpPort = port });
    }

    public static IReadOnlyList<string> DnsServers(string body)
    {
        Validate(body);
        return body.Split('\n').Select(Clean).TakeWhile(line => line != "[Peer]")
            .Where(line => line.Split('=', 2)[0].Trim() == "DNS").SelectMany(line => line.Split('=', 2)[1].Split(',')).Select(value => value.Trim()).ToArray();
    }

    private static string Clean(string line)
    {
        // ";" marks a whole-line comment, while "#" cuts the rest of any line, including inside a
        // value.
        line = line.Trim().TrimStart('\uFEFF'); if (line.StartsWith(';')) return "";
        var comment = line.IndexOf('#'); return (comment < 0 ? line : line[..comment]).Trim();
    }
    /// <summary>
    /// Accepts 64 hex characters, or base64 that decodes to exactly 32 bytes.
    /// </summary>
    private static bool Key(string value) { if (value.Length == 64 && value.All(Uri.IsHexDigit)) return true; Span<byte> buffer = stackalloc byte[64]; return Convert.TryFromBase64String(value, buffer, out var length) && length == 32; }
    private static void Prefix(string value)
    {
        var parts = value.Trim().Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip) || !int.TryParse(parts[1], out var length) || length < 0 || length > (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)) throw Invalid();
    }
    private static ArgumentException Invalid() => new("Некорректный профиль AmneziaWG. Проверьте .conf и совместимость с сервером.");
}
