/*
 * Provides the shell's motion effects, each gated on the system animations setting. Enter and
 * CheckedTabSheen build XAML storyboards and return them so callers can stop them. Scale, Breathe,
 * Pulse and AmbientSweep start Composition animations on the element's backing visual, which run
 * on the compositor. With animations off, each method leaves the element at rest: full opacity,
 * unit scale, zero offset or a centred sheen stop. Stop and StopAmbient cancel the looping visual
 * animations.
 */
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;

namespace PriroRel.Helpers;

public static class WorkspaceMotion
{
    /// <summary>
    /// CanAnimate reads this on every access, so a change to the system setting affects the next
    /// effect started, not ones already running.
    /// </summary>
    private static readonly UISettings Settings = new();

    public static bool CanAnimate => Settings.AnimationsEnabled;

    // Subtle content settle, used when the shell swaps workspaces.
    public static Storyboard? Enter(FrameworkElement element)
    {
        // Opacity is reset and a fresh transform installed first, so a skipped animation leaves
        // the element fully visible at its normal position. This replaces any existing
        // RenderTransform.
        element.Opacity = 1;
        var transform = new TranslateTransform();
        element.RenderTransform = transform;

        // Unloaded elements are not animated, so content shown before load appears at once.
        if (!CanAnimate || !element.IsLoaded)
            return null;

        var storyboard = new Storyboard();
        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(190),
        };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);

        // The slide runs 30 ms longer than the fade and eases out, so content is fully opaque just
        // before it settles the last of its 10 pixels.
        var translate = new DoubleAnimation
        {
            From = 10,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(translate, transform);
        Storyboard.SetTargetProperty(translate, "Y");
        storyboard.Children.Add(translate);

        storyboard.Begin();
        return storyboard;
    }

    // Runs on the compositor and scales around the element's centre.
    public static void Scale(FrameworkElement element, float scale)
    {
        // CenterPoint uses the current ActualWidth and ActualHeight, so a call before layout, when
        // both are zero, scales from the top-left corner.
        var visual = ElementCompositionPreview.GetElementVisual(element);
        visual.CenterPoint = new Vector3(
            (float)element.ActualWidth / 2, (float)element.ActualHeight / 2, 0);

        if (!CanAnimate)
        {
            // An in-flight scale is cancelled and snapped back to 1, so a pressed size cannot
            // stick when animations are off.
            visual.StopAnimation("Scale");
            visual.Scale = Vector3.One;
            return;
        }

        var animation = visual.Compositor.CreateVector3KeyFrameAnimation();
        // The single keyframe at 1 animates from the visual's current scale, so a press followed
        // by a release blends from wherever the previous animation left off.
        animation.InsertKeyFrame(1, new Vector3(scale, scale, 1),
            visual.Compositor.CreateCubicBezierEasingFunction(
                new Vector2(0.2f, 0f), new Vector2(0.2f, 1f)));
        animation.Duration = TimeSpan.FromMilliseconds(130);
        visual.StartAnimation("Scale", animation);
    }

    // A 4.5-second gentle loop that grows the element by six percent and
    // back; with animations off it stops immediately.
    public static void Breathe(FrameworkElement element)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        visual.CenterPoint = new Vector3(
            (float)element.ActualWidth / 2, (float)element.ActualHeight / 2, 0);

        if (!CanAnimate)
        {
            Stop(element);
            return;
        }

        var animation = visual.Compositor.CreateVector3KeyFrameAnimation();
        animation.InsertKeyFrame(0f, Vector3.One);
        // The scale peaks at 1.06 at 2.25 s and returns to 1 at 4.5 s.
        animation.InsertKeyFrame(0.5f, new Vector3(1.06f, 1.06f, 1f));
        animation.InsertKeyFrame(1f, Vector3.One);
        animation.Duration = TimeSpan.FromSeconds(4.5);
        animation.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("Scale", animation);
    }

    public static void Pulse(FrameworkElement element)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        if (!CanAnimate)
        {
            Stop(element);
            return;
        }

        // Opacity cycles from 0.45 up to 1 and back every 2.2 s, peaking at 1.1 s. No CenterPoint
        // is needed because only opacity animates.
        var opacity = visual.Compositor.CreateScalarKeyFrameAnimation();
        opacity.InsertKeyFrame(0f, 0.45f);
        opacity.InsertKeyFrame(0.5f, 1f);
        opacity.InsertKeyFrame(1f, 0.45f);
        opacity.Duration = TimeSpan.FromSeconds(2.2);
        opacity.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("Opacity", opacity);
    }

    public static void Stop(FrameworkElement element)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        // Both properties used by Breathe, Pulse and Scale are cleared, whichever of them is
        // running.
        visual.StopAnimation("Scale");
        visual.StopAnimation("Opacity");
        visual.Scale = Vector3.One;
        visual.Opacity = 1;
    }

    // Gives the checked workspace tab a slow sheen by sweeping the offset
    // of the middle gradient stop back and forth.
    public static Storyboard? CheckedTabSheen()
    {
        // The checked-tab brush must be a LinearGradientBrush with at least two stops; the stop at
        // index 1 is the one swept.
        if (Application.Current.Resources["ToggleButtonBackgroundChecked"]
                is not LinearGradientBrush brush)
            return null;

        // Centring the stop first gives a neutral look when animations are off and a defined
        // starting point otherwise.
        brush.GradientStops[1].Offset = 0.5;
        if (!CanAnimate)
            return null;

        // Offset is a dependent property, so EnableDependentAnimation is required for the
        // animation to run. The sweep from 0.08 to 0.92 and back takes 7.2 s per cycle.
        var animation = new DoubleAnimation
        {
            From = 0.08,
            To = 0.92,
            Duration = TimeSpan.FromSeconds(3.6),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(animation, brush.GradientStops[1]);
        Storyboard.SetTargetProperty(animation, "Offset");

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
        return storyboard;
    }

    // Lets an ambient orb drift horizontally from just past the left edge
    // across the given width, over and over. With animations off, or
    // before the element is loaded, the orb holds still at its origin.
    public static void AmbientSweep(FrameworkElement element, double width)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        // Any earlier sweep is stopped first, so repeated calls restart with the new width instead
        // of stacking.
        visual.StopAnimation("Offset.X");

        if (!CanAnimate || !element.IsLoaded)
        {
            visual.Offset = Vector3.Zero;
            return;
        }

        var animation = visual.Compositor.CreateScalarKeyFrameAnimation();
        // The sweep starts one element Width left of the origin, using the explicit Width rather
        // than ActualWidth. For example, Width 200 and width 1000 sweep from -200 to 1000 over 18
        // s, about 67 px per second.
        animation.InsertKeyFrame(0f, -(float)element.Width);
        animation.InsertKeyFrame(1f, (float)width);
        animation.Duration = TimeSpan.FromSeconds(18);
        animation.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("Offset.X", animation);
    }

    public static void StopAmbient(FrameworkElement element)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        // Only the sweep stops; unlike AmbientSweep with animations off, this does not reset
        // Offset to zero.
        visual.StopAnimation("Offset.X");
    }
}
