using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pelbezo.App.Views.Media;

/// <summary>
/// A horizontal panel that lets one flagged element take the width it wants and LOSE IT to
/// whatever's left after the other elements.
/// </summary>
/// <remarks>
/// Everything but the flagged element is measured unbounded, the flagged element takes what's
/// left, and it's arranged clipped down to what exists.
/// </remarks>
public sealed class InlineTrimPanel : Panel
{
    public static readonly DependencyProperty TrimsProperty = DependencyProperty.RegisterAttached(
        "Trims", typeof(bool), typeof(InlineTrimPanel), new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static bool GetTrims(DependencyObject d) => (bool)d.GetValue(TrimsProperty);
    public static void SetTrims(DependencyObject d, bool value) => d.SetValue(TrimsProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        var fixedWidth = 0.0;
        var height = 0.0;
        UIElement? trimmed = null;

        foreach (UIElement child in InternalChildren)
        {
            if (GetTrims(child) && trimmed is null) { trimmed = child; continue; }
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            fixedWidth += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }

        if (trimmed is not null)
        {
            var w = double.IsPositiveInfinity(availableSize.Width)
                ? double.PositiveInfinity
                : Math.Max(0, availableSize.Width - fixedWidth);
            trimmed.Measure(new Size(w, availableSize.Height));
            fixedWidth += trimmed.DesiredSize.Width;
            height = Math.Max(height, trimmed.DesiredSize.Height);
        }

        // The trimmed element may be told its width is infinite, but this panel never
        // reports infinity back.
        return new Size(
            double.IsPositiveInfinity(availableSize.Width) ? fixedWidth : Math.Min(fixedWidth, availableSize.Width),
            height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var fixedWidth = InternalChildren.Cast<UIElement>().Where(c => !GetTrims(c)).Sum(c => c.DesiredSize.Width);
        var x = 0.0;
        var trimmed = false;
        foreach (UIElement child in InternalChildren)
        {
            var w = child.DesiredSize.Width;
            if (GetTrims(child) && !trimmed)
            {
                trimmed = true;
                w = Math.Min(w, Math.Max(0, finalSize.Width - fixedWidth));
            }
            child.Arrange(new Rect(x, 0, w, finalSize.Height));
            x += w;
        }
        return finalSize;
    }
}
