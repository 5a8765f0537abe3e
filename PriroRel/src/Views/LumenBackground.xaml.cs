/*
 * Runs an ambient sweep animation across a band element while the control is loaded, stops it on
 * unload, and restarts it at the new width on every resize.
 */
using PriroRel.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PriroRel.Views;

public sealed partial class LumenBackground : UserControl
{
    public LumenBackground()
    {
        InitializeComponent();
        Loaded += (_, _) => WorkspaceMotion.AmbientSweep(AmbientBand, ActualWidth);
        Unloaded += (_, _) => WorkspaceMotion.StopAmbient(AmbientBand);
        SizeChanged += (_, e) =>
        {
            // Clipping the backdrop to the new size keeps its content from drawing outside the
            // control's bounds.
            Backdrop.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
            WorkspaceMotion.AmbientSweep(AmbientBand, e.NewSize.Width);
        };
    }

    public void SetAccent(string hex) => AmbientAccentStop.Color = CoreAccentTheme.Parse(hex);
}
