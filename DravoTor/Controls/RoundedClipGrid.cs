/*
 * A Grid that clips its content to a rounded rectangle of its own render size. The clip is rebuilt
 * whenever Radius or the rendered size changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoTor.Controls;

public sealed class RoundedClipGrid : Grid {
    public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
        nameof(Radius),
        typeof(double),
        typeof(RoundedClipGrid),
        new PropertyMetadata(0D, (owner, _) => ((RoundedClipGrid)owner).UpdateClip()),
        value => value is double radius && double.IsFinite(radius) && radius >= 0);

    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateClip();
    }

    private void UpdateClip() {
        // The radius is capped at half the shorter side. For example, Radius 20 on a 100 by 30
        // grid becomes 15, which gives fully rounded ends.
        var radius = Math.Min(Radius, Math.Min(RenderSize.Width, RenderSize.Height) / 2);
        var geometry = new RectangleGeometry(new Rect(RenderSize), radius, radius);
        // Freezing makes the geometry read-only, and a new one is built on each update instead of
        // changing it.
        geometry.Freeze();
        Clip = geometry;
    }
}
