using System.Net;

namespace PriroRel.Core.Api;

/// <summary>
/// Asks the service API which address (and country) a request comes from.
/// </summary>
public sealed class PublicIpLookup(HttpClient? httpClient = null, Uri? baseAddress = null)
{
    private readonly LumenApiClient _api = new(httpClient, baseAddress);

    /// <summary>
    /// Null when the service cannot be reached or does not answer.
    /// </summary>
    public async Task<PublicIpInfo?> FetchAsync(CancellationToken ct = default) => await LookupAsync("api/v1/ip", ct).ConfigureAwait(false);

    /// <summary>
    /// The same lookup sent through a local HTTP proxy, so it shows the tunnel's exit address.
    /// </summary>
    public static async Task<PublicIpInfo?> FetchThroughProxyAsync(Uri proxy, CancellationToken ct = default)
    {
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(proxy), UseProxy = true }) { Timeout = TimeSpan.FromSeconds(15) };
        return await new PublicIpLookup(http).FetchAsync(ct).ConfigureAwait(false);
    }

    internal async Task<PublicIpInfo?> LookupAsync(string path, CancellationToken ct)
    {
        try
        {
            return await _api.SendAsync(HttpMethod.Get, path, null, null, null, ApiContext.Default.PublicIpInfo, ct).ConfigureAwait(false);
        }
        catch (LumenApiException)
        {
            return null;
        }
    }
}
