/*
 * Animates the app's accent color across a set of shared XAML brushes. Apply parses a "#RRGGBB"
 * string, then a 16 ms dispatcher timer blends each channel from the current LumenGold color
 * toward the target over 240 ms. Each tick writes the blended color into every dependent brush.
 * Only one transition runs at a time, because a new target stops the previous timer. When
 * WorkspaceMotion.CanAnimate is false, the start time is backdated so the first tick lands on the
 * final color.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PriroRel.Helpers;

public static class CoreAccentTheme
{
    private static DispatcherQueueTimer? _transition;
    /// <summary>
    /// Holds the last requested hex, so a repeat call with the same value returns early even after
    /// its transition has finished.
    /// </summary>
    private static string? _target;

    /// <summary>
    /// Expects one leading character followed by six hex digits; a shorter string throws from
    /// Substring and a non-hex pair throws from Convert.ToByte. For example, "#FF8000" gives r=255,
    /// g=128, b=0.
    /// </summary>
    public static Color Parse(string hex)
    {
        byte r = Convert.ToByte(hex.Substring(1, 2), 16);
        byte g = Convert.ToByte(hex.Substring(3, 2), 16);
        byte b = Convert.ToByte(hex.Substring(5, 2), 16);
        return Color.FromArgb(255, r, g, b);
    }

    public static void Apply(string hex)
    {
        if (_target == hex) return;
        _target = hex;
        _transition?.Stop();

        // The start color is read from LumenGold, so an interrupted transition resumes from
        // whatever blend that brush currently shows.
        var brush = (SolidColorBrush)Application.Current.Resources["LumenGold"];

        var from = brush.Color;
        var to = Parse(hex);
        // Backdating by one second pushes t past 1 on the first tick, and the clamp turns that
        // into an instant jump to the target.
        var began = DateTime.UtcNow - (WorkspaceMotion.CanAnimate
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(1));
        // The calling thread must own a DispatcherQueue, as the UI thread does.
        _transition = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _transition.Interval = TimeSpan.FromMilliseconds(16);
        _transition.Tick += (timer, _) =>
        {
            // For example, 120 ms after the start t = 120/240 = 0.5, so a channel going from 200
            // to 100 becomes 150.
            double t = Math.Clamp((DateTime.UtcNow - began).TotalMilliseconds / 240d, 0, 1);
            var current = Color.FromArgb(255,
                Lerp(from.R, to.R, t), Lerp(from.G, to.G, t), Lerp(from.B, to.B, t));

            // The soft accent brush reuses the same color at alpha 24 of 255 for a faint tint.
            brush.Color = current;
            ((SolidColorBrush)Application.Current.Resources["LumenOrange"]).Color = current;
            ((SolidColorBrush)Application.Current.Resources["AccentSoftBrush"]).Color =
                Color.FromArgb(24, current.R, current.G, current.B);

            // The checked tab derives its gradient ring and tints from
            // the same central accent, so they recolor together.
            foreach (var stop in ((LinearGradientBrush)Application.Current.Resources["ToggleButtonBackgroundChecked"]).GradientStops)
                stop.Color = Color.FromArgb(stop.Color.A, current.R, current.G, current.B);
            ((SolidColorBrush)Application.Current.Resources["ToggleButtonBackgroundCheckedPointerOver"]).Color =
                Color.FromArgb(38, current.R, current.G, current.B);
            ((SolidColorBrush)Application.Current.Resources["ToggleButtonForegroundChecked"]).Color = current;
            ((SolidColorBrush)Application.Current.Resources["ToggleButtonForegroundCheckedPointerOver"]).Color = current;
            ((SolidColorBrush)Application.Current.Resources["ToggleButtonForegroundCheckedPressed"]).Color = current;
            ((SolidColorBrush)Application.Current.Resources["ToggleButtonBackgroundCheckedPressed"]).Color =
                Color.FromArgb(56, current.R, current.G, current.B);

            // Each listed key gets every gradient stop set to the solid accent. TryGetValue skips
            // a missing key or a value that is not a gradient, where the direct casts above would
            // throw.
            foreach (var resourceKey in new[]
            {
                "GoldOrangeGradient"
            })
            {
                if (Application.Current.Resources.TryGetValue(resourceKey, out var resource) && resource
                        is LinearGradientBrush applicationGradient)
                {
                    foreach (var stop in applicationGradient.GradientStops)
                        stop.Color = current;
                }
            }

            // The timer stops only after the exact target color has been written.
            if (t >= 1) timer.Stop();
        };
        _transition.Start();
    }

    /// <summary>
    /// Because t stays within 0 to 1, the rounded result stays between from and to, so the byte
    /// cast cannot overflow.
    /// </summary>
    private static byte Lerp(byte from, byte to, double t)
        => (byte)Math.Round(from + (to - from) * t);
}
