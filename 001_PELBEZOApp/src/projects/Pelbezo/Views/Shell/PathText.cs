/*
 * Shows a path on one line in a hosted TextBlock and shortens it to the width measure offers.
 * MeasureOverride turns the TextBlock's font into a width function and passes the path to Compact.
 * Compact keeps the root and the file name around an ellipsis, then adds directories back,
 * alternating between end and start. If even that is too wide, MiddleTrim binary-searches how many
 * characters of the name to keep. The full path is always the automation name, and it becomes the
 * tooltip only when shortened.
 */
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Pelbezo.App.Services.Shell;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// 单行文字。放不下时，从路径中间省略目录，再不够就缩短文件名。
/// </summary>
public sealed class PathText : FrameworkElement
{
    /// <summary>
    /// AffectsMeasure makes every Path change rerun MeasureOverride, which is where the shortening
    /// happens.
    /// </summary>
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.Register(nameof(Path), typeof(string), typeof(PathText),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsMeasure, OnPathChanged));

    public const string Ellipsis = "…";

    /// <summary>
    /// NoWrap keeps the text to a single line, so width is the only thing compaction has to
    /// satisfy.
    /// </summary>
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.NoWrap, FlowDirection = FlowDirection.LeftToRight,};
    /// <summary>
    /// Stays null until the first measure, so IsCompacted is false before layout.
    /// </summary>
    private string? _shown;

    public PathText()
    {
        // Without both registrations the TextBlock would neither render nor inherit font
        // properties from this element.
        AddVisualChild(_text);
        AddLogicalChild(_text);
        FlowDirection = FlowDirection.LeftToRight;
    }

    public string? Path { get => (string?)GetValue(PathProperty); set => SetValue(PathProperty, value); }

    // 实际画出来的字串
    public string ShownText => _text.Text;

    // 为 true 表示中间有省略
    public bool IsCompacted => _shown is not null && !string.Equals(_shown, Path, StringComparison.Ordinal);

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index)
        => index == 0 ? _text : throw new ArgumentOutOfRangeException(nameof(index));
    protected override IEnumerator LogicalChildren => new[] { _text }.GetEnumerator();

    /// <summary>
    /// Screen readers get the full path, never the shortened text.
    /// </summary>
    private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((PathText)d).SetValue(AutomationProperties.NameProperty, e.NewValue as string ?? string.Empty);

    protected override Size MeasureOverride(Size availableSize)
    {
        var path = Path ?? string.Empty;
        var shown = path;

        // Under infinite width, such as a horizontal StackPanel, the full path is shown unchanged.
        if (path.Length > 0 && !double.IsInfinity(availableSize.Width))
        {
            // 把 _text 现在的样式快照出来。FormattedText 只用作宽度计数器，每次量宽时新建一个
            var typeface = new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch);
            var size = _text.FontSize;
            var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Builds a fresh FormattedText for each candidate string, using the current DPI so
            // widths match what the TextBlock draws.
            double Width(string s) => new FormattedText(
                s, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, size, Brushes.Black, ppd).WidthIncludingTrailingWhitespace;

            shown = Compact(path, Width, availableSize.Width);
        }

        // Assigning only on change avoids invalidating the TextBlock on every measure pass.
        if (!string.Equals(shown, _text.Text, StringComparison.Ordinal))
            _text.Text = shown;
        _shown = shown;

        // 路径被折叠时，原路径挂 ToolTip；没被折叠就保持 null
        ToolTip = IsCompacted ? path : null;

        _text.Measure(availableSize);
        var d = _text.DesiredSize;

        // Clamped because MiddleTrim can still return a string wider than the limit.
        return new Size(Math.Min(d.Width, availableSize.Width), d.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _text.Arrange(new Rect(finalSize));
        return finalSize;
    }

    /// <summary>
    /// 暴露给直接测试的算法
    /// </summary>
    public static string Compact(string path, Func<string, double> width, double maxWidth)
    {
        ArgumentNullException.ThrowIfNull(width);

        // An empty path or one that already fits is returned as is.
        if (string.IsNullOrEmpty(path) || width(path) <= maxWidth)
            return path;

        // Any backslash makes it the separator, otherwise slash; mixed paths split only on
        // backslash.
        var separator = path.Contains('\\') ? '\\' : '/';
        var root = RootOf(path, separator);
        // Empty entries are dropped, so doubled separators collapse in the shortened output.
        var segments = path[root.Length..].Split(separator, StringSplitOptions.RemoveEmptyEntries);

        // 放得下 根 + … + 文件名 时，头尾交替把目录补回来
        if (segments.Length >= 2 && width(Join(root, segments, 0, 1, separator)) <= maxWidth)
        {
            // head and tail count the segments kept from the start and end; 0 and 1 means root + …
            // + file name.
            var head = 0; var tail = 1;
            bool headFull = false, tailFull = false;
            int flip = 0;

            // For segments a,b,c,d: "…\d", then tail "…\c\d", then head "a\…\c\d"; head+tail
            // reaches Length-1, so one segment always stays hidden.
            while (!(headFull && tailFull) && head + tail < segments.Length - 1)
            {
                // Tail is tried first, then the sides alternate; once a side no longer fits, only
                // the other one grows.
                var takeTail = headFull || (!tailFull && flip++ % 2 == 0);
                int nHead = takeTail ? head : head + 1;
                int nTail = takeTail ? tail + 1 : tail;

                if (width(Join(root, segments, nHead, nTail, separator)) <= maxWidth)
                {
                    (head, tail) = (nHead, nTail);
                }
                else if (takeTail)
                {
                    tailFull = true;
                }
                else
                {
                    headFull = true;
                }
            }
            return Join(root, segments, head, tail, separator);
        }

        // Reached when the path is only a root, has one segment, or even root + … + name is too
        // wide.
        var name = segments.Length == 0 ? path : segments[^1];
        var prefix = segments.Length switch
        {
            0 => string.Empty,
            // 只有一段，前缀就是根
            1 => root,
            _ => root + Ellipsis + separator
        };
        // 还塞不下就从文件名两边截
        if (width(prefix + name) <= maxWidth)
        {
            return prefix + name;
        }

        // Width is assumed to grow with the number of kept characters, which the binary search
        // relies on.
        return MiddleTrim(prefix, name, width, maxWidth);
    }

    private static string Join(string root, string[] segments, int head, int tail, char separator)
    {
        var parts = new List<string>(head + tail + 1);
        parts.AddRange(segments.Take(head));
        parts.Add(Ellipsis);
        parts.AddRange(segments.Skip(segments.Length - tail));

        return root + string.Join(separator, parts);
    }
    // "" 相对路径、"C:\" 盘符、"\\server\share\" UNC、"\" 驱动器相对 
    private static string RootOf(string path, char separator)
    {
        // UNC root runs through the backslash after the share; if there is none, the whole path is
        // root and no segments remain.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var second = path.IndexOf('\\', 2);
            var third = second < 0 ? -1 : path.IndexOf('\\', second + 1);
            return third < 0 ? path : path[..(third + 1)];
        }
        // "C:\x" gives "C:\", "C:x" gives "C:".
        if (path.Length >= 2 && path[1] == ':')
        {
            return path.Length >= 3 && (path[2] == '\\' || path[2] == '/')
                ? path[..3]
                : path[..2];
        }

        return path.StartsWith(separator) ? separator.ToString() : string.Empty;
    }

    private static string MiddleTrim(string prefix, string name, Func<string, double> width, double maxWidth)
    {
        // Searches cut, the number of name characters kept, from 0 to Length-1; best starts as
        // prefix + … and is returned even if that does not fit.
        var lo = 0; var hi = name.Length - 1; var best = prefix + Ellipsis;

        while (lo <= hi)
        {
            var cut = (lo + hi) / 2;
            // The end gets about half plus up to four extra, keeping extensions: cut 10 gives tail
            // 7, head 3.
            var tail = (cut + 1) / 2 + Math.Min(4, cut / 4);
            tail = Math.Min(tail, cut);
            var head = cut - tail;

            var shown = tail == 0
                ? prefix + name[..head] + Ellipsis
                : prefix + name[..head] + Ellipsis + name[^tail..];

            if (width(shown) <= maxWidth)
            {
                (best, lo) = (shown, cut + 1);
            }
            else
            {
                hi = cut - 1;
            }
        }

        return best;
    }

}
