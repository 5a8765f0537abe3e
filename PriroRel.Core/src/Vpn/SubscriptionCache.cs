namespace PriroRel.Core.Vpn;

/// <summary>
/// Caches the last active subscription so the server list can be restored on app launch.
/// </summary>
public static class SubscriptionCache
{
    private static readonly string CachePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroRel",
            "active-subscription.dat");

    public static void Save(string body)
    {
        // Creates the PriroRel folder under local app data first, because WriteAllText fails when
        // the directory is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, body);
    }

    /// <summary>
    /// Returns null when nothing has been saved or after Clear.
    /// </summary>
    public static string? Load() =>
        File.Exists(CachePath) ? File.ReadAllText(CachePath) : null;

    public static void Clear()
    {
        if (File.Exists(CachePath))
            File.Delete(CachePath);
    }
}
