/*
 * Decides whether a subscription body is usable and whether a cached copy is recent enough.
 * TryValidate parses the body into servers and rejects an empty list or any placeholder-like
 * server, while EnsureUsable throws a network exception carrying that same message.
 */
using PriroRel.Core.Api;

namespace PriroRel.Core.Subscription;

public static class SubscriptionHealth
{
    public static readonly TimeSpan MaximumCacheAge = TimeSpan.FromHours(24);
    private static readonly string[] UnavailableMarkers = ["subscription limited", "contact support", "subscription expired", "subscription disabled"];

    public static bool IsFresh(SubscriptionBundleCache.CachedSubscription cached)
    {
        // The limit is inclusive, so a cache saved exactly 24 hours ago still counts as fresh.
        return DateTime.UtcNow - cached.SavedAtUtc <= MaximumCacheAge;
    }

    public static bool TryValidate(string body, out string error)
    {
        var servers = XraySubscriptionParser.ParseServers(body);
        if (servers.Count == 0)
        {
            error = "Подписка не содержит доступных VPN-серверов. Обновите тариф или обратитесь в поддержку.";
            return false;
        }

        // A single placeholder rejects the whole body, even alongside working servers.
        if (servers.Any(IsUnavailablePlaceholder))
        {
            error = "VPN-подписка ограничена или отключена сервером. Обновите тариф или обратитесь в поддержку.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public static void EnsureUsable(string body)
    {
        if (!TryValidate(body, out var error))
        {
            throw LumenApiException.Network(error);
        }
    }

    private static bool IsUnavailablePlaceholder(ServerOption server)
    {
        // Ports 0 and 1, and any negative port, count as placeholders.
        if (server.Port <= 1)
        {
            return true;
        }

        if (System.Net.IPAddress.TryParse(server.Host, out var address)
            && (address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any)))
        {
            return true;
        }

        // This is a case-insensitive substring match, so a tag like "Subscription Expired - renew"
        // matches.
        return UnavailableMarkers.Any(marker => server.Tag.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}
