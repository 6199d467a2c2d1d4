using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelbezo.App.Views.Downloads;

/// <summary>Single-line path label that keeps its END legible: a path too wide for the label
/// keeps its root and as many trailing segments as fit, with an ellipsis for the rest.
///
/// The fitting is MEASURED, not estimated: candidates are produced from the right (root +
/// progressively fewer trailing segments) and the first one whose pixel width fits wins,
/// measured with the text block's own font. Re-fits on every width change; the full path is the
/// tooltip whenever it was shortened.</summary>
public static class PathTrimming
{
    const string Ellipsis = "…";

    /// <summary>The full path text to trim. Null or empty clears to Text="".</summary>
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached("Path", typeof(string), typeof(PathTrimming),
            new PropertyMetadata(null, OnPathChanged));

    static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(PathTrimming),
            new PropertyMetadata(false));

    public static string? GetPath(DependencyObject d) => (string?)d.GetValue(PathProperty);
    public static void SetPath(DependencyObject d, string? value) => d.SetValue(PathProperty, value);

    static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text) return;
        if (!(bool)text.GetValue(HookedProperty))
        {
            text.SetValue(HookedProperty, true);
            text.SizeChanged += (_, args) => { if (args.WidthChanged) Update(text); };
        }
        Update(text);
    }

    static void Update(TextBlock text)
    {
        var path = GetPath(text) ?? "";
        var width = text.ActualWidth - text.Padding.Left - text.Padding.Right;
        var fitted = width > 0 ? Fit(path, width, v => Measure(text, v)) : path;
        text.Text = fitted;
        // Right-aligned when the parent flows right to left.
        text.TextAlignment = text.Parent is FrameworkElement row && row.FlowDirection == FlowDirection.RightToLeft
            ? TextAlignment.Right
            : TextAlignment.Left;
        text.ToolTip = fitted == path ? null : path;
    }

    /// <summary>Longest suffix-from-the-right that still fits, root kept. Pure over a measurer,
    /// so behavior is testable without a visual tree.</summary>
    internal static string Fit(string path, double width, Func<string, double> measure)
    {
        if (path.Length == 0 || measure(path) <= width) return path;
        var sep = path.Contains('\\') ? '\\' : '/';
        var root = System.IO.Path.GetPathRoot(path) ?? "";
        var rest = path[root.Length..].Split(sep, StringSplitOptions.RemoveEmptyEntries);
        if (root.Length > 0 && root[^1] != sep) root += sep;
        if (rest.Length < 2) return path;               // root+name: nothing to cut
        for (var keep = rest.Length - 1; keep >= 1; keep--)
        {
            var tail = string.Join(sep, rest[^keep..]);
            var candidate = root + Ellipsis + sep + tail;
            if (measure(candidate) <= width) return candidate;
        }
        return Ellipsis + sep + rest[^1];               // final name alone doesn't fit
    }

    static double Measure(TextBlock text, string value)
    {
        // Measured with the text block's own typeface and size.
        var typeface = new Typeface(
            text.FontFamily,
            text.FontStyle,
            text.FontWeight,
            text.FontStretch);
        var formatted = new FormattedText(
            value,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            text.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(text).PixelsPerDip);
        return formatted.WidthIncludingTrailingWhitespace;
    }
}
