/*
 * Maps two-letter country codes to flag bitmaps loaded from a remote image address. One
 * BitmapImage is kept per code, and Apply shows or collapses an Image control depending on whether
 * a flag exists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PriroRel.Helpers;

// Flags are images looked up by two-letter country code and cached per code.
public static class FlagImages
{
    /// <summary>
    /// Keys are compared case-insensitively and also upper-cased before lookup, so "de" and "DE"
    /// share one entry.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? ForCountryCode(string? code)
    {
        // "XX" is treated as an unknown country and gets no image.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 2 ||
            code.Equals("XX", StringComparison.OrdinalIgnoreCase))
            return null;
        var normalized = code.ToUpperInvariant();
        if (Cache.TryGetValue(normalized, out var cached))
            return cached;

        var image = new BitmapImage(
            new Uri($"https://flagcdn.com/w40/{normalized.ToLowerInvariant()}.png"));
        Cache[normalized] = image;
        return image;
    }

    public static void Apply(Image image, string? countryCode)
    {
        var source = ForCountryCode(countryCode);
        if (source is null)
        {
            // Collapsing frees the layout slot, and clearing Source drops the previous flag.
            image.Visibility = Visibility.Collapsed;
            image.Source = null;
            return;
        }
        image.Source = source;
        image.Visibility = Visibility.Visible;
    }
}
