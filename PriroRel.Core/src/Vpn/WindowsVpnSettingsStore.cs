using System.Text.Json;

namespace PriroRel.Core.Vpn;

/// <summary>
/// The routing settings the user keeps between runs.
/// </summary>
public sealed record WindowsVpnSettings(bool BypassRussianSites, IReadOnlyList<string> DirectProcesses);

public sealed class WindowsVpnSettingsStore(string? path = null)
{
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriroRel", "vpn-settings.json");

    /// <summary>
    /// Defaults (no bypass, no processes) when nothing is saved or the file cannot be read.
    /// </summary>
    public WindowsVpnSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new(false, []);
            var saved = JsonSerializer.Deserialize<WindowsVpnSettings>(File.ReadAllText(_path));
            return saved is null ? new(false, []) : saved with { DirectProcesses = NormalizeProcesses(saved.DirectProcesses ?? []) };
        }
        catch (JsonException)
        {
            return new(false, []);
        }
    }

    /// <summary>
    /// Writes the settings with their processes normalized and returns what it wrote.
    /// </summary>
    public WindowsVpnSettings Save(WindowsVpnSettings settings)
    {
        var normalized = settings with { DirectProcesses = NormalizeProcesses(settings.DirectProcesses) };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(normalized)); File.Move(temp, _path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return normalized;
    }

    /// <summary>
    /// Trimmed full Windows paths of .exe files (drive or UNC), each once ignoring case, in the
    /// order given.
    /// </summary>
    public static IReadOnlyList<string> NormalizeProcesses(IEnumerable<string> paths) =>
        paths.Select(p => p?.Trim() ?? "")
            .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        && ((p.Length > 3 && char.IsAsciiLetter(p[0]) && p[1] == ':' && p[2] == '\\') || p.StartsWith(@"\\"))
                        && p.IndexOfAny(['/', '"', '<', '>', '|', '?', '*']) < 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
