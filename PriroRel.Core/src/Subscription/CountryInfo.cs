/*
 * Works out a country name, ISO code and flag for each server from its free-form tag, then groups
 * servers by that code. GuessFromTag picks one token from the tag and maps it to an ISO code.
 * NameRu turns the code into a Russian name and FlagEmoji builds its flag. WithTagGuess applies
 * all three to a server, and GroupServers buckets the results and orders the buckets by best ping.
 */
using PriroRel.Core.Api;

namespace PriroRel.Core.Subscription;

/// <summary>Локальные названия стран по ISO-коду.</summary>
public static class CountryInfo
{
    /// <summary>
    /// Keys are compared case-insensitively; a code missing here is shown by NameRu as the
    /// upper-cased code itself.
    /// </summary>
    private static readonly Dictionary<string, string> NamesRu = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NL"] = "Нидерланды",
        ["BG"] = "Болгария",
        ["CZ"] = "Чехия",
        ["CY"] = "Кипр",
        ["HU"] = "Венгрия",
        ["FI"] = "Финляндия",
        ["DE"] = "Германия",
        ["US"] = "США",
        ["GB"] = "Великобритания",
        ["FR"] = "Франция",
        ["PL"] = "Польша",
        ["RO"] = "Румыния",
        ["SE"] = "Швеция",
        ["NO"] = "Норвегия",
        ["AT"] = "Австрия",
        ["CH"] = "Швейцария",
        ["IT"] = "Италия",
        ["ES"] = "Испания",
        ["TR"] = "Турция",
        ["UA"] = "Украина",
        ["KZ"] = "Казахстан",
        ["RU"] = "Россия",
    };

    /// <summary>Tag → ISO.</summary>
    private static readonly Dictionary<string, string> TagAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["netherland"] = "NL",
        ["netherlands"] = "NL",
        ["nl"] = "NL",
        ["bg"] = "BG",
        ["bulgary"] = "BG",
        ["bulgaria"] = "BG",
        ["czech"] = "CZ",
        ["cyprus"] = "CY",
        ["hungary"] = "HU",
        ["fi"] = "FI",
        ["finland"] = "FI",
        ["germany"] = "DE",
        ["de"] = "DE",
        ["usa"] = "US",
        ["us"] = "US",
    };

    /// <summary>
    /// Words GuessFromTag skips when picking the country token, so "hy2-germany" resolves from
    /// "germany".
    /// </summary>
    private static readonly HashSet<string> IgnoredTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "test", "demo", "vless", "hysteria", "hysteria2", "hy2", "trojan", "vmess", "new", "node", "server",
    };

    public static string NameRu(string code) =>
        NamesRu.TryGetValue(code.ToUpperInvariant(), out var name) ? name : code.ToUpperInvariant();

    public static string FlagEmoji(string code)
    {
        var upper = code.ToUpperInvariant();
        if (upper.Length != 2)
        {
            return "🌐";
        }

        // Each letter maps to its Unicode regional indicator symbol, counted from U+1F1E6 for 'A';
        // "DE" gives U+1F1E9 U+1F1EA, which renders as a flag.
        return string.Concat(upper.Select(c => char.ConvertFromUtf32(0x1F1E6 + c - 'A')));
    }

    /// <summary>
    /// Uses the first token that is not ignored. If every token is ignored, the whole normalised
    /// tag is used. A tag that normalises to nothing gives no country and the code "XX".
    /// </summary>
    public static (string Country, string CountryCode) GuessFromTag(string tag)
    {
        // Example: "Hy2-Netherlands-1" becomes "hy2-netherlands-1" and splits into hy2,
        // netherlands and 1. It skips hy2 and picks "netherlands", which the alias table maps to
        // NL.
        var normalized = tag.ToLowerInvariant().Replace("→", "").Trim();
        var token = normalized.Split(new[] { '_', '-', '.', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t) && !IgnoredTokens.Contains(t)) ?? normalized;

        if (TagAliases.TryGetValue(token, out var alias))
        {
            return (NameRu(alias), alias);
        }

        // Two-letter tokens not in the alias table are taken as ISO codes directly, so "pl" gives
        // ("Польша", "PL") and an unlisted "jp" gives ("JP", "JP").
        if (token.Length == 2)
        {
            if (TagAliases.TryGetValue(token, out var iso))
            {
                return (NameRu(iso), iso);
            }

            return (NameRu(token.ToUpperInvariant()), token.ToUpperInvariant());
        }

        if (token.Length == 0)
        {
            return ("", "XX");
        }

        // Any other word is only capitalised and used as the country name with code XX, e.g.
        // "japan" gives ("Japan", "XX").
        var title = char.ToUpper(token[0]) + token[1..];
        return (title, "XX");
    }

    public static List<CountryGroup> GroupServers(IEnumerable<ServerOption> servers)
    {
        // Blank codes share the XX bucket with unresolved tags. Groups with no ping sort after
        // every pinged group, and ties are ordered by country name.
        return servers
            .GroupBy(s => string.IsNullOrWhiteSpace(s.CountryCode) ? "XX" : s.CountryCode)
            .Select(g =>
            {
                // GroupBy never yields an empty group, so list[0] exists; the first server by
                // ProtocolLabel supplies the group's name and flag. The minimum is null when no
                // server in the group has a ping.
                var list = g.OrderBy(s => s.ProtocolLabel).ToList();
                var first = list[0];
                var best = list.Select(s => s.PingMs).Where(ms => ms is not null).Min();
                return new CountryGroup(first.Country, g.Key, first.Flag, list, best);
            })
            .OrderBy(g => g.PingMs ?? int.MaxValue)
            .ThenBy(g => g.Country)
            .ToList();
    }

    public static ServerOption WithTagGuess(ServerOption server)
    {
        var (country, code) = GuessFromTag(server.Tag);
        // Returns a copy of the record with the three country fields replaced from the tag,
        // overwriting whatever they held.
        return server with
        {
            Country = country,
            CountryCode = code,
            Flag = FlagEmoji(code),
        };
    }
}
