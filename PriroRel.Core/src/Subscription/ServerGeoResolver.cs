using PriroRel.Core.Api;

namespace PriroRel.Core.Subscription;

public sealed record ServerGeo(string Country, string CountryCode, string Flag);

/// <summary>
/// Finds a server's country: from its tag when the tag names one, else from the service API's
/// lookup of its host.
/// </summary>
public sealed class ServerGeoResolver(HttpClient? httpClient = null, Uri? baseAddress = null)
{
    private readonly PublicIpLookup _lookup = new(httpClient, baseAddress);

    public async Task<ServerGeo> ResolveAsync(string host, string tag, CancellationToken ct = default)
    {
        var (country, code) = CountryInfo.GuessFromTag(tag);
        if (code == "XX" && await _lookup.LookupAsync("api/v1/ip?host=" + Uri.EscapeDataString(host), ct).ConfigureAwait(false) is { CountryCode.Length: 2 } info)
        {
            code = info.CountryCode.ToUpperInvariant();
            country = CountryInfo.NameRu(code);
        }
        return new ServerGeo(country, code, CountryInfo.FlagEmoji(code));
    }
}
