namespace PriroRel.Core.Api;

public enum ServerLatencyKind { Unknown, Tcp, IcmpApproximate }

/// <summary>
/// Value equality covers every field, so two entries differing only in ping or latency kind are
/// unequal.
/// </summary>
public record ServerOption(
    string Tag,
    string Host,
    int Port,
    string ProtocolLabel,
    string RouteLabel = "",
    string Country = "",
    string CountryCode = "",
    string Flag = "",
    int? PingMs = null,
    ServerLatencyKind LatencyKind = ServerLatencyKind.Unknown,
    string SelectionKey = "",
    string SourceKey = "")
{
    // Full server identity — the selection key when set, otherwise duplicate
    // tags are told apart by host/port/protocol/route.
    public string Id => !string.IsNullOrWhiteSpace(SelectionKey)
        ? SelectionKey
        : string.Join('\u001f', Tag, Host, Port.ToString(), ProtocolLabel, RouteLabel);

    // Name the user sees — the tag.
    public string ServerName => !string.IsNullOrWhiteSpace(Tag) ? Tag.Trim() : $"{Host}:{Port}";

    public string EndpointLabel => $"{Host}:{Port}";

    /// <summary>
    /// Protocol alone when RouteLabel is blank, otherwise both joined with " · ".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(RouteLabel) ? ProtocolLabel : $"{ProtocolLabel} · {RouteLabel}";
}

public record CountryGroup(
    string Country,
    string CountryCode,
    string Flag,
    List<ServerOption> Servers,
    int? PingMs = null)
{
    /// <summary>
    /// Groups sharing a country code, including empty codes, share this Id.
    /// </summary>
    public string Id => CountryCode;

    /// <summary>
    /// Several servers give their distinct labels joined by ", "; an empty list gives "".
    /// </summary>
    public string ProtocolSummary =>
        Servers.Count == 1
            ? Servers[0].DisplayLabel
            : string.Join(", ", Servers.Select(s => s.DisplayLabel).Distinct());

    /// <summary>
    /// Matches on Tag, not Id, so every server sharing the tag counts; an empty tag never matches.
    /// </summary>
    public bool HasSelected(string tag) => !string.IsNullOrEmpty(tag) && Servers.Any(s => s.Tag == tag);
}
