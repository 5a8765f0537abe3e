/*
 * Scales a fixed logical window size by DPI, shrinks it to fit the work area minus a small margin,
 * and centres or clamps its position inside that area.
 */
using System;

namespace PriroRel.Core.Presentation;

public sealed record WindowPlacement(int X, int Y, int Width, int Height);

public static class WindowSizePolicy
{
    public const int LogicalWidth = 1060;
    public const int LogicalHeight = 740;

    public static WindowPlacement Fit(
        int x, int y, int workWidth, int workHeight,
        uint dpi = 96, int? currentX = null, int? currentY = null)
    {
        if (workWidth <= 0 || workHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(workWidth));
        }

        // A DPI of 0 counts as 96; 144 DPI gives scale 1.5 and a 1590-wide request.
        var scale = (dpi == 0 ? 96u : dpi) / 96.0;
        // The margin is at most 24 pixels, or a quarter of the area when that is smaller.
        var margin = Math.Min(24, workWidth / 4);
        var verticalMargin = Math.Min(24, workHeight / 4);
        var width = Math.Min((int)Math.Round(LogicalWidth * scale), Math.Max(1, workWidth - margin));
        var height = Math.Min((int)Math.Round(LogicalHeight * scale), Math.Max(1, workHeight - verticalMargin));
        // A given current position is kept; otherwise the window is centred. Either way it is
        // clamped so the window lies within the work area.
        return new(
            Math.Clamp(currentX ?? (x + (workWidth - width) / 2), x, x + workWidth - width),
            Math.Clamp(currentY ?? (y + (workHeight - height) / 2), y, y + workHeight - height),
            width,
            height);
    }
}
