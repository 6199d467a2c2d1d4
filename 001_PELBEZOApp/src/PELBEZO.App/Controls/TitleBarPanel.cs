namespace Pelbezo.App.Controls;

using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Lays a window's caption out as three parts: leading, inline and trailing.
/// The leading part gets its desired width, the inline part gets what is left
/// once <see cref="TrailingMinWidth"/> is kept back, and the trailing part gets
/// the rest - so the inline part is never laid over the buttons.
/// </summary>
public sealed class TitleBarPanel : Panel
{
    /// <summary>
    /// The width kept for the trailing part before the inline part is given
    /// any; the inline part only gets what is left beyond it.
    /// </summary>
    public static readonly DependencyProperty TrailingMinWidthProperty =
        DependencyProperty.Register(nameof(TrailingMinWidth), typeof(double), typeof(TitleBarPanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange),
            static v => v is double d && d >= 0 && !double.IsInfinity(d));

    /// <summary>Key for <see cref="InlineAvailableWidthProperty"/>.</summary>
    private static readonly DependencyPropertyKey InlineAvailableWidthPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(InlineAvailableWidth), typeof(double), typeof(TitleBarPanel),
            new PropertyMetadata(double.PositiveInfinity,
                static (d, _) => ((TitleBarPanel)d).InlineAvailableWidthChanged?.Invoke(d, EventArgs.Empty)));

    /// <summary>The width available to the inline part in the last arrange pass.</summary>
    public static readonly DependencyProperty InlineAvailableWidthProperty = InlineAvailableWidthPropertyKey.DependencyProperty;

    static TitleBarPanel()
    {
        // A part may want more than the bar has; clipping keeps it from ever
        // being drawn over its sibling.
        ClipToBoundsProperty.OverrideMetadata(typeof(TitleBarPanel),
            new FrameworkPropertyMetadata(true));
    }

    /// <summary>The trailing part's floor - see <see cref="TrailingMinWidthProperty"/>.</summary>
    public double TrailingMinWidth
    {
        get => (double)GetValue(TrailingMinWidthProperty);
        set => SetValue(TrailingMinWidthProperty, value);
    }

    /// <summary>
    /// The width left for the inline part in the last arrange pass: what
    /// remains after the leading part and <see cref="TrailingMinWidth"/>.
    /// Raises <see cref="InlineAvailableWidthChanged"/> when it changes.
    /// </summary>
    public double InlineAvailableWidth => (double)GetValue(InlineAvailableWidthProperty);

    /// <summary>Fires when <see cref="InlineAvailableWidth"/> changes.</summary>
    public event EventHandler? InlineAvailableWidthChanged;

    /// <summary>The inline part's desired width in the last measure pass.</summary>
    public double InlineDesiredWidth => Part(1) is { } inline ? inline.DesiredSize.Width : 0;

    private UIElement? Part(int index)
        => index < InternalChildren.Count ? InternalChildren[index] : null;

    protected override Size MeasureOverride(Size availableSize)
    {
        var leading = Part(0);
        var inline = Part(1);
        var trailing = Part(2);

        var unbounded = new Size(double.PositiveInfinity, availableSize.Height);
        leading?.Measure(unbounded);
        inline?.Measure(unbounded);

        var wantLeading = leading is not null ? leading.DesiredSize.Width : 0;
        var wantInline = inline is not null ? inline.DesiredSize.Width : 0;

        if (double.IsInfinity(availableSize.Width))
        {
            // Nothing bounds the width: the honest desired width is all three
            // parts', with the trailing one at least its minimum.
            trailing?.Measure(unbounded);
            var trailingWant = Math.Max(TrailingMinWidth, trailing is not null ? trailing.DesiredSize.Width : 0);
            return new Size(wantLeading + wantInline + trailingWant, TallestOf(leading, inline, trailing));
        }

        var (_, inlineWidth, trailingWidth) = Split(availableSize.Width, wantLeading, wantInline);
        trailing?.Measure(new Size(trailingWidth, availableSize.Height));

        return new Size(Math.Min(availableSize.Width, wantLeading + inlineWidth + trailingWidth),
            TallestOf(leading, inline, trailing));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var leading = Part(0);
        var inline = Part(1);
        var trailing = Part(2);

        var wantLeading = leading is not null ? leading.DesiredSize.Width : 0;
        var wantInline = inline is not null ? inline.DesiredSize.Width : 0;

        var (inlineAvailable, inlineWidth, trailingWidth) = Split(finalSize.Width, wantLeading, wantInline);

        leading?.Arrange(new Rect(0, 0, Math.Min(wantLeading, finalSize.Width), finalSize.Height));
        inline?.Arrange(new Rect(wantLeading, 0, inlineWidth, finalSize.Height));
        trailing?.Arrange(new Rect(Math.Min(finalSize.Width, wantLeading + inlineWidth), 0, trailingWidth, finalSize.Height));

        SetValue(InlineAvailableWidthPropertyKey, inlineAvailable);

        return finalSize;
    }

    /// <param name="width">The width to divide.</param>
    /// <param name="leadingWidth">The leading part's desired width.</param>
    /// <param name="inlineWidth">The inline part's desired width.</param>
    /// <returns>The width available to the inline part
    /// (<c>max(0, width - leadingWidth - TrailingMinWidth)</c>), the inline
    /// part's width (its desired width capped at that), and the trailing part's
    /// width (whatever is left after the leading and inline parts).</returns>
    private (double InlineAvailable, double Inline, double Trailing) Split(double width, double leadingWidth, double inlineWidth)
    {
        var available = Math.Max(0, width - leadingWidth - TrailingMinWidth);
        var inline = Math.Min(inlineWidth, available);
        return (available, inline, Math.Max(0, width - leadingWidth - inline));
    }

    private static double TallestOf(UIElement? leading, UIElement? inline, UIElement? trailing)
        => Math.Max(leading is not null ? leading.DesiredSize.Height : 0,
            Math.Max(inline is not null ? inline.DesiredSize.Height : 0, trailing is not null ? trailing.DesiredSize.Height : 0));
}
