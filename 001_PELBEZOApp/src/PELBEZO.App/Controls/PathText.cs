using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Globalization;

namespace Pelbezo.App.Controls;

/// <summary>
/// Shows a path or an address trimmed from the middle so both ends stay visible: the
/// start of a folder path is just the drive or account folder, and the full text is on
/// the tooltip. Address mode also drops the scheme and cuts the directories between the
/// host and the last segment first, because a proxy address without its host and port
/// says nothing.
/// </summary>
public sealed class PathText : FrameworkElement
{
    public static readonly DependencyProperty FullTextProperty =
        DependencyProperty.Register(nameof(FullText), typeof(string), typeof(PathText),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty IsAddressProperty =
        DependencyProperty.Register(nameof(IsAddress), typeof(bool), typeof(PathText),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner(typeof(PathText));
    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(PathText));
    public static readonly DependencyProperty FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner(typeof(PathText));
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(PathText));

    private const string Ellipsis = "…";

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None };

    public PathText()
    {
        // Proxy and folder paths are plain text: in a right-to-left window a leading "/"
        // would otherwise start on the right.
        FlowDirection = FlowDirection.LeftToRight;
        AddVisualChild(_text);
        AddLogicalChild(_text);
    }

    public string? FullText { get => (string?)GetValue(FullTextProperty); set => SetValue(FullTextProperty, value); }
    public bool IsAddress { get => (bool)GetValue(IsAddressProperty); set => SetValue(IsAddressProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>The text that ended up on screen, "…" in it wherever something was cut.</summary>
    public string ShownText => _text.Text;

    /// <summary>True when the shown text had to be shortened to fit.</summary>
    public bool IsShortened { get; private set; }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) =>
        index == 0 ? _text : throw new System.ArgumentOutOfRangeException(nameof(index));
    protected override System.Collections.IEnumerator LogicalChildren => new[] { _text }.GetEnumerator();

    protected override Size MeasureOverride(Size availableSize)
    {
        var full = FullText ?? "";
        var display = IsAddress ? WithoutScheme(full) : full;

        // Keep a little headroom so antialiasing never cuts the glyph outline. Infinity
        // means the text is being measured for its natural size; trimming then would feed
        // the next pass a narrower width and never converge.
        var width = System.Math.Max(0, availableSize.Width - 1);
        var shown = double.IsInfinity(availableSize.Width) || display.Length == 0
            ? display
            : IsAddress ? FitAddress(display, width) : Fit(display, width);

        if (!string.Equals(_text.Text, shown, System.StringComparison.Ordinal))
            _text.Text = shown;
        IsShortened = !string.Equals(shown, display, System.StringComparison.Ordinal);
        SetCurrentValue(ToolTipProperty, string.Equals(shown, full, System.StringComparison.Ordinal) ? null : full);

        _text.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        var desired = _text.DesiredSize;
        return new Size(System.Math.Min(desired.Width, availableSize.Width), desired.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The text keeps at least its measured width; the element itself reports the
        // final size it was given.
        _text.Arrange(new Rect(new Point(0, 0),
            new Size(System.Math.Max(finalSize.Width, _text.DesiredSize.Width), finalSize.Height)));
        return finalSize;
    }

    // Plain paths trim from the middle: first a little, then as much as needed, at the
    // width of what is actually rendered.
    private string Fit(string full, double width)
    {
        if (TextWidth(full) <= width)
            return full;

        // Shortening is monotone in the kept length, so binary search: about 8 width
        // measurements instead of one per character.
        var lowest = 0;
        var highest = full.Length - 1;
        var best = Ellipsis;
        while (lowest <= highest)
        {
            var keep = (lowest + highest) / 2;
            var candidate = Shorten(full, keep);
            if (TextWidth(candidate) <= width)
            {
                best = candidate;
                lowest = keep + 1;
            }
            else
            {
                highest = keep - 1;
            }
        }
        return best;
    }

    // Addresses keep the host and the last segment and cut the directories between them.
    // The head is the host, which is what identifies a proxy; the path, query and
    // fragment are what can grow without bound. The last segment can be one giant token
    // with no separator at all, which no directory can shrink, so it is then cut on its
    // own until it fits.
    private string FitAddress(string text, double width)
    {
        if (TextWidth(text) <= width)
            return text;

        var (host, directories, leaf) = SplitAddress(text);
        if (host.Length == 0 || leaf.Length == 0)
            return Fit(text, width);

        // With no directories worth cutting, or when even "host/…leaf" is too wide,
        // only the end of the last segment is kept.
        if (directories.Length < 2 || TextWidth(host + "/" + Ellipsis + leaf) > width)
            return FitHostAndLeafEnd(text, host, leaf, width);

        var lowest = 1;
        var highest = directories.Length - 1;
        // "host/…leaf" fits by the check above, so it is kept when no longer
        // directory prefix does.
        var best = host + "/" + Ellipsis + leaf;
        while (lowest <= highest)
        {
            var keep = (lowest + highest) / 2;
            var candidate = host + directories[..keep] + Ellipsis + leaf;
            if (TextWidth(candidate) <= width)
            {
                best = candidate;
                lowest = keep + 1;
            }
            else
            {
                highest = keep - 1;
            }
        }
        return best;
    }

    private string FitHostAndLeafEnd(string text, string host, string leaf, double width)
    {
        var fragment = leaf.TrimStart('/');
        if (fragment.Length < 6 || TextWidth(host + "/" + Ellipsis + fragment[^6..]) > width)
            return Fit(text, width);

        var lowest = 6;
        var highest = fragment.Length;
        var best = host + "/" + Ellipsis + fragment[^6..];
        while (lowest <= highest)
        {
            var keep = (lowest + highest) / 2;
            var candidate = host + "/" + Ellipsis + fragment[^keep..];
            if (TextWidth(candidate) <= width)
            {
                best = candidate;
                lowest = keep + 1;
            }
            else
            {
                highest = keep - 1;
            }
        }
        return best;
    }

    /// <summary>Splits "host/dir/…/leaf?query#fragment" at the directory boundary closest to the leaf.</summary>
    internal static (string Host, string Directories, string Leaf) SplitAddress(string text)
    {
        var first = text.IndexOf('/');
        if (first < 0)
            return (text, "", "");

        var host = text[..first];
        var rest = text[first..];
        var tailAt = rest.IndexOfAny(new[] { '?', '#' });
        var path = tailAt < 0 ? rest : rest[..tailAt];
        var slash = path.TrimEnd('/').Length == 0 ? -1 : rest.LastIndexOf('/', path.TrimEnd('/').Length - 1);
        return slash <= 0
            ? (host, "", rest)
            : (host, rest[..slash], rest[slash..]);
    }

    // A short alphabetic scheme is dropped; anything else is shown as it is.
    internal static string WithoutScheme(string address)
    {
        var at = address.IndexOf("://", System.StringComparison.Ordinal);
        if (at is <= 0 or > 10 || !address[..at].All(char.IsAsciiLetter))
            return address;
        return address[(at + 3)..];
    }

    // "Keep" split between both ends: 40% shown before the ellipsis, the rest after.
    internal static string Shorten(string full, int keep)
    {
        if (keep >= full.Length)
            return full;
        if (keep <= 0)
            return Ellipsis;
        var head = (int)System.Math.Floor(keep * 0.4);
        var tail = keep - head;
        return full[..head] + Ellipsis + full[^tail..];
    }

    private double TextWidth(string text)
    {
        var typeface = new Typeface(FontFamily, FontStyles.Normal, FontWeight, FontStretches.Normal);
        var pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, FontSize, Brushes.Black, new NumberSubstitution(), TextOptions.GetTextFormattingMode(this), pixelsPerDip);
        // Trailing spaces still push the overflow text to the right, so they count.
        return formatted.WidthIncludingTrailingWhitespace;
    }
}
