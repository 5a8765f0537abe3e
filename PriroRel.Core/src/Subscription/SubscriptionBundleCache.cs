using System.Text.Json;

namespace PriroRel.Core.Subscription;

/// <summary>
/// Caches the last fetched service subscription with the time it was saved, so a fresh copy can be
/// shown before the network answers.
/// </summary>
public static class SubscriptionBundleCache
{
    public sealed record CachedSubscription(string ConfigBody, string SubscriptionUrl, DateTime SavedAtUtc);

    private static readonly string CachePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroRel",
            "subscription-bundle.json");

    /// <summary>
    /// Returns null when nothing has been saved or the file cannot be read.
    /// </summary>
    public static CachedSubscription? Load()
    {
        try
        {
            return File.Exists(CachePath) ? JsonSerializer.Deserialize<CachedSubscription>(File.ReadAllText(CachePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Save(string configBody, string subscriptionUrl)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, JsonSerializer.Serialize(new CachedSubscription(configBody, subscriptionUrl, DateTime.UtcNow)));
    }

    public static void Clear()
    {
        if (File.Exists(CachePath))
            File.Delete(CachePath);
    }
}
