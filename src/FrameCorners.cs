/*
 * Attached property that, on a Border set to any profile other than None, sizes the corner radius
 * from the shorter rendered side and clips the border to a matching rounded rectangle, recomputing
 * on each SizeChanged; setting None detaches the handler and clears both values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteVan;

/// <summary>Rounds and clips the corners of bordered frames according to their corner profile.</summary>
public static class FrameCorners
{
    public static readonly DependencyProperty ProfileProperty =
        DependencyProperty.RegisterAttached("Profile", typeof(CornerProfile), typeof(FrameCorners),
            new PropertyMetadata(CornerProfile.None, OnProfileChanged));

    public static CornerProfile GetProfile(DependencyObject obj) => (CornerProfile)obj.GetValue(ProfileProperty);
    public static void SetProfile(DependencyObject obj, CornerProfile value) => obj.SetValue(ProfileProperty, value);

    private static void OnProfileChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not Border border) return;
        // Removing first keeps a single handler when switching between two non-None profiles.
        border.SizeChanged -= OnResized;
        if ((CornerProfile)e.NewValue == CornerProfile.None) { border.ClearValue(UIElement.ClipProperty); border.ClearValue(Border.CornerRadiusProperty); return; }
        border.SizeChanged += OnResized;
        Update(border);
    }

    private static void OnResized(object sender, SizeChangedEventArgs e) => Update((Border)sender);

    private static void Update(Border border)
    {
        var size = border.RenderSize;
        var min = Math.Min(size.Width, size.Height);
        // Before layout RenderSize is zero, so nothing is set until SizeChanged fires.
        if (min <= 0) return;
        var compact = GetProfile(border) == CornerProfile.Compact;
        // Each branch is capped at half the shorter side, so a 10 px side never gets a radius
        // above 5.
        var radius = GetProfile(border) == CornerProfile.Phone
            ? Math.Min(min / 2, RuntimeCompatibility.Clamp(min * 0.09, 7, 32))
            : Math.Min(min / 2, compact ? RuntimeCompatibility.Clamp(min * 0.24, 3, 12) : RuntimeCompatibility.Clamp(min * 0.08, 5, 24));
        border.CornerRadius = new CornerRadius(radius);
        var geometry = new RectangleGeometry(new Rect(size), radius, radius);
        // Once frozen, the clip geometry can no longer be modified.
        geometry.Freeze();
        border.Clip = geometry;
    }
}
