using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PriroRel.Helpers;

// Single source for the colors and brushes defined as XAML resources, so
// code-built visuals never drift from App.xaml after a redesign.
internal static class UiResources
{
    /// <summary>
    /// Neutral colour returned whenever a key is missing or holds the wrong brush type.
    /// </summary>
    private static readonly Color Fallback = Color.FromArgb(255, 0x8A, 0x92, 0xA8);

    public static Color GetColor(string key)
    {
        // Only solid brushes carry a single colour; gradients fall back too.
        if (Application.Current.Resources.TryGetValue(key, out var value) && value is SolidColorBrush brush)
            return brush.Color;
        return Fallback;
    }

    public static Brush GetBrush(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush
            ? brush
            : new SolidColorBrush(Fallback);
}
