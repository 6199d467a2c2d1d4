/*
 * Draws download progress as one bordered horizontal bar: a one-device-pixel border, a
 * remaining-brush background, then downloaded regions, segment-start markers and active-segment
 * tips. Up to 1000 segments, OnRender draws one rectangle per item. Above that, DrawBitmap asks
 * ComputeCoverage for a per-column fill fraction and active flag, then rasterizes them into a
 * WriteableBitmap. The coverage arrays, pixel buffer and bitmap are cached across renders while
 * their device-pixel size holds, and are dropped on a DPI change. Lengths are snapped to whole
 * device pixels so edges stay crisp.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Controls;

/// <summary>
/// Bar-style segment map: one lane showing downloaded (filled), free (idle), and active
/// (pulsing) regions. Once the segment count exceeds <see cref="BitmapThreshold"/> the map
/// switches to a WriteableBitmap with one pixel per column instead of drawing one
/// rectangle per segment.
/// </summary>
public sealed class SegmentMap : FrameworkElement
{
    /// <summary>Above this segment count the map uses the bitmap path.</summary>
    public const int BitmapThreshold = 1000;

    /// <summary>
    /// Only assigning a different list invalidates rendering; changing items inside the same list
    /// does not raise a property change.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(
        nameof(Segments), typeof(IReadOnlyList<SegmentSnapshot>), typeof(SegmentMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of -1 draws only the border and remaining fill until a positive total is set,
    /// because OnRender returns early for total &lt;= 0.
    /// </summary>
    public static readonly DependencyProperty TotalBytesProperty = DependencyProperty.Register(
        nameof(TotalBytes), typeof(long), typeof(SegmentMap),
        new FrameworkPropertyMetadata(-1L, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Revision is never read while drawing. Changing its value only invalidates rendering, so a
    /// caller can force a redraw after editing the Segments list in place.
    /// </summary>
    public static readonly DependencyProperty RevisionProperty = DependencyProperty.Register(
        nameof(Revision), typeof(int), typeof(SegmentMap),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Every brush defaults to null. A null DoneBrush falls back to RoyalBlue in the rectangle
    /// path; any other null brush skips its layer.
    /// </summary>
    public static readonly DependencyProperty DoneBrushProperty = RegBrush(nameof(DoneBrush));
    public static readonly DependencyProperty RemainingBrushProperty = RegBrush(nameof(RemainingBrush));
    public static readonly DependencyProperty BorderBrushProperty = RegBrush(nameof(BorderBrush));
    public static readonly DependencyProperty MarkerBrushProperty = RegBrush(nameof(MarkerBrush));
    public static readonly DependencyProperty ActiveBrushProperty = RegBrush(nameof(ActiveBrush));
    public static readonly DependencyProperty ActiveGlowBrushProperty = RegBrush(nameof(ActiveGlowBrush));

    /// <summary>
    /// The render caches are sized in device pixels: _bitmap and _pixels are cols×rows, and
    /// _coverage and _activeColumns hold one entry per column.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private uint[]? _pixels;
    private double[]? _coverage;
    private bool[]? _activeColumns;

    /// <summary>
    /// Defaults: pixel snapping, a 14-unit height, and nearest-neighbor scaling so one-pixel bitmap
    /// columns are not blurred when the image is stretched into the bar.
    /// </summary>
    static SegmentMap()
    {
        UIElement.SnapsToDevicePixelsProperty.OverrideMetadata(typeof(SegmentMap), new FrameworkPropertyMetadata(true));
        HeightProperty.OverrideMetadata(typeof(SegmentMap), new FrameworkPropertyMetadata(14.0));
        RenderOptions.BitmapScalingModeProperty.OverrideMetadata(typeof(SegmentMap), new FrameworkPropertyMetadata(BitmapScalingMode.NearestNeighbor));
    }

    public IReadOnlyList<SegmentSnapshot>? Segments
    {
        get => (IReadOnlyList<SegmentSnapshot>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public long TotalBytes
    {
        get => (long)GetValue(TotalBytesProperty);
        set => SetValue(TotalBytesProperty, value);
    }

    public int Revision
    {
        get => (int)GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    public Brush? DoneBrush { get => (Brush?)GetValue(DoneBrushProperty); set => SetValue(DoneBrushProperty, value); }
    public Brush? RemainingBrush { get => (Brush?)GetValue(RemainingBrushProperty); set => SetValue(RemainingBrushProperty, value); }
    public Brush? BorderBrush { get => (Brush?)GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
    public Brush? MarkerBrush { get => (Brush?)GetValue(MarkerBrushProperty); set => SetValue(MarkerBrushProperty, value); }
    public Brush? ActiveBrush { get => (Brush?)GetValue(ActiveBrushProperty); set => SetValue(ActiveBrushProperty, value); }
    public Brush? ActiveGlowBrush { get => (Brush?)GetValue(ActiveGlowBrushProperty); set => SetValue(ActiveGlowBrushProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unset (NaN) Height falls back to 14. Under infinite width, as in a horizontal
        // StackPanel, a fixed 200 is requested.
        var height = double.IsNaN(Height) ? 14.0 : Height;
        return new Size(double.IsInfinity(availableSize.Width) ? 200.0 : availableSize.Width, Math.Min(height, availableSize.Height));
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        // The cached sizes depend on the DPI scale, so they are cleared here. The next DrawBitmap
        // then reallocates everything at the new resolution.
        _bitmap = null;
        _pixels = null;
        _coverage = null;
        _activeColumns = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        var sx = dpi.DpiScaleX;
        var sy = dpi.DpiScaleY;
        var lineX = 1.0 / sx; // 1 device pixel, so the border stays visible at any scale
        var lineY = 1.0 / sy;
        // Snap example: width 100.3 at scale 1.25 gives round(125.375) = 125 device pixels, which
        // is 100.0 logical units.
        width = Snap(width, sx);
        height = Snap(height, sy);

        var borderBrush = BorderBrush;
        if (borderBrush != null)
        {
            dc.DrawRectangle(borderBrush, null, new Rect(0, 0, width, lineY));
            dc.DrawRectangle(borderBrush, null, new Rect(0, height - lineY, width, lineY));
            dc.DrawRectangle(borderBrush, null, new Rect(0, 0, lineX, height));
            dc.DrawRectangle(borderBrush, null, new Rect(width - lineX, 0, lineX, height));
        }

        // The inner area is inset by one device pixel on each side, leaving the border unpainted
        // by fills.
        var inner = new Rect(lineX, lineY, Math.Max(0, width - 2 * lineX), Math.Max(0, height - 2 * lineY));
        if (inner.Width <= 0 || inner.Height <= 0)
        {
            return;
        }

        var remaining = RemainingBrush;
        if (remaining != null)
        {
            dc.DrawRectangle(remaining, null, inner);
        }

        var total = TotalBytes;
        var segments = Segments;
        if (total <= 0 || segments == null || segments.Count == 0)
        {
            return;
        }

        if (segments.Count > BitmapThreshold)
        {
            DrawBitmap(dc, inner, segments, total, sx, sy);
            return;
        }

        var done = DoneBrush ?? Brushes.RoyalBlue;
        // Bytes map linearly to logical x. For example, an inner width of 200 and a total of 1000
        // gives 0.2 units per byte.
        var scale = inner.Width / total;
        for (var i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            if (seg.Downloaded <= 0)
            {
                continue;
            }

            var x0 = inner.X + Snap(Math.Max(0, seg.Start) * scale, sx);
            // The end is clamped to total, so an overlong segment cannot draw past the bar. The
            // start is clamped at 0.
            var x1 = inner.X + Snap(Math.Min(total, seg.Start + seg.Downloaded) * scale, sx);
            if (x1 - x0 < lineX)
            {
                x1 = x0 + lineX; // always at least one device pixel wide
            }
            // Widening to one pixel can push a fill at the far right past the inner edge, so it is
            // trimmed back.
            x1 = Math.Min(x1, inner.Right);
            if (x1 > x0)
            {
                dc.DrawRectangle(done, null, new Rect(x0, inner.Y, x1 - x0, inner.Height));
            }
        }

        var marker = MarkerBrush;
        if (marker != null)
        {
            for (var i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                // A marker at offset 0 would sit on the left border, so segments starting at 0 are
                // skipped. Markers that would land in the last pixel before the right edge are
                // also not drawn.
                if (seg.Start <= 0)
                {
                    continue;
                }

                var x = inner.X + Snap(seg.Start * scale, sx);
                if (x < inner.Right - lineX)
                {
                    dc.DrawRectangle(marker, null, new Rect(x, inner.Y, lineX, inner.Height));
                }
            }
        }

        var active = ActiveBrush;
        if (active != null)
        {
            var pulseClock = StripeClock.PulseClock;
            var pushedPulse = false;
            for (var i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                if (!seg.Active)
                {
                    continue;
                }
                // The animated opacity is pushed lazily, at most once, and only if some segment is
                // active. The matching Pop below runs only when the push happened.
                if (!pushedPulse && pulseClock != null)
                {
                    dc.PushOpacity(1, pulseClock);
                    pushedPulse = true;
                }

                // The tip sits at the current end of the downloaded range (Start + Downloaded). It
                // is at least two device pixels or two snapped units wide, and it is clamped so it
                // ends inside the inner area.
                var x = inner.X + Snap(Math.Min(total, seg.Start + seg.Downloaded) * scale, sx);
                var activeWidth = Math.Max(2 * lineX, Snap(2, sx));
                var activeX = Math.Clamp(x - activeWidth, inner.X, inner.Right - activeWidth);
                var glow = ActiveGlowBrush;
                if (glow != null)
                {
                    // The glow starts one tip-width left of the tip and spans three tip-widths,
                    // trimmed to the inner bounds.
                    dc.DrawRectangle(glow, null, new Rect(Math.Max(inner.X, activeX - activeWidth), inner.Y, Math.Min(activeWidth * 3, inner.Right - Math.Max(inner.X, activeX - activeWidth)), inner.Height));
                }

                dc.DrawRectangle(active, null, new Rect(activeX, inner.Y, activeWidth, inner.Height));
            }

            if (pushedPulse)
            {
                dc.Pop();
            }
        }
    }

    private void DrawBitmap(DrawingContext dc, Rect inner, IReadOnlyList<SegmentSnapshot> segments, long total, double sx, double sy)
    {
        // One column and one row per device pixel, with at least one of each.
        var cols = Math.Max(1, (int)Math.Round(inner.Width * sx));
        var rows = Math.Max(1, (int)Math.Round(inner.Height * sy));
        // Both arrays are reallocated together so their lengths stay equal, which ComputeCoverage
        // requires.
        if (_coverage == null || _coverage.Length != cols)
        {
            _coverage = new double[cols];
            _activeColumns = new bool[cols];
        }

        var coverage = _coverage;
        var activeColumns = _activeColumns!;
        ComputeCoverage(segments, total, coverage, activeColumns);

        if (_bitmap == null || _bitmap.PixelWidth != cols || _bitmap.PixelHeight != rows)
        {
            // Setting the DPI to 96 × scale makes the bitmap's logical size match the inner
            // rectangle it is drawn into.
            _bitmap = new WriteableBitmap(cols, rows, 96.0 * sx, 96.0 * sy, PixelFormats.Bgra32, null);
            _pixels = new uint[cols * rows];
        }

        var pixels = _pixels!;
        var active = ActiveBrush is SolidColorBrush aSolid ? aSolid.Color : Color.FromRgb(0x1F, 0xA9, 0x71);
        for (var row = 0; row < rows; row++)
        {
            // t is the row's vertical position from 0 to 1, used to sample gradient brushes; a
            // single row samples the middle. With 5 rows, row 2 gives t = 0.5.
            var t = rows == 1 ? 0.5 : (double)row / (rows - 1);
            var doneColor = Sample(DoneBrush, t, Color.FromRgb(0x10, 0x60, 0xC8));
            var remainingColor = Sample(RemainingBrush, t, Color.FromRgb(0xE4, 0xEA, 0xF2));
            var offset = row * cols;
            for (var col = 0; col < cols; col++)
            {
                // Active columns take the solid active color. Every other column blends from
                // remaining toward done by its coverage, so 0.25 coverage lands a quarter of the
                // way.
                var color = activeColumns[col] ? active : Lerp(remainingColor, doneColor, coverage[col]);
                // Packs opaque Bgra32 pixels: alpha is in the top byte, then R, G, B, so memory
                // order on little-endian is B, G, R, A.
                pixels[offset + col] = 0xFF000000u | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
            }
        }

        // The stride is cols × 4 bytes, because each pixel is one uint.
        _bitmap.WritePixels(new Int32Rect(0, 0, cols, rows), pixels, cols * 4, 0);
        dc.DrawImage(_bitmap, inner);
    }

    /// <summary>Coverage fraction per column + whether any active segment ends in that column.</summary>
    public static double[] ComputeCoverage(IReadOnlyList<SegmentSnapshot> segments, long total, int cols, out bool[] activeCols)
    {
        // A negative column count yields empty arrays rather than an exception.
        var coverage = new double[Math.Max(0, cols)];
        activeCols = new bool[coverage.Length];
        ComputeCoverage(segments, total, coverage, activeCols);
        return coverage;
    }

    /// <summary>Allocation-free coverage writer into caller-provided buffers.</summary>
    public static void ComputeCoverage(IReadOnlyList<SegmentSnapshot> segments, long total, Span<double> coverage, Span<bool> activeColumns)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (activeColumns.Length != coverage.Length)
        {
            throw new ArgumentException("One active flag per coverage column is required.", nameof(activeColumns));
        }

        // Both buffers are cleared first because coverage accumulates; values reused from the
        // previous render would otherwise add up.
        coverage.Clear();
        activeColumns.Clear();
        var cols = coverage.Length;
        if (total <= 0 || cols == 0)
        {
            return;
        }

        // colScale is bytes per column. With total 1000 and 10 columns it is 100. A segment
        // starting at 150 with 200 downloaded gives s = 150 and e = 350, so units run 1.5 to 3.5.
        // Column 1 gets 0.5, column 2 gets 1 and column 3 gets 0.5. Overlapping segments sum,
        // capped at 1.
        var colScale = (double)total / cols;
        for (var i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            var s = Math.Clamp(seg.Start, 0L, total);
            // A negative Downloaded counts as zero, so such a segment adds no coverage but can
            // still mark an active column.
            var e = Math.Clamp(seg.Start + Math.Max(0L, seg.Downloaded), 0L, total);
            if (e > s)
            {
                var fromUnits = s / colScale;
                var toUnits = e / colScale;
                var firstColumn = (int)Math.Floor(fromUnits);
                var lastColumn = Math.Min(cols - 1, (int)Math.Ceiling(toUnits) - 1);
                for (var col = Math.Max(0, firstColumn); col <= lastColumn; col++)
                {
                    var cover = Math.Min(toUnits, col + 1.0) - Math.Max(fromUnits, (double)col);
                    if (cover > 0)
                    {
                        coverage[col] = Math.Min(1, coverage[col] + cover);
                    }
                }
            }

            if (seg.Active)
            {
                // The active column is floor(e / colScale) − 1, clamped into range. For e = 350 in
                // the example, that is column 2. A segment whose end falls in the first column
                // clamps to column 0.
                var col = Math.Clamp((int)Math.Floor(e / colScale) - 1, 0, cols - 1);
                activeColumns[col] = true;
            }
        }
    }

    private static Color Sample(Brush? brush, double t, Color fallback)
    {
        // A solid brush gives one color for every row.
        if (brush is SolidColorBrush solid)
        {
            return solid.Color;
        }

        if (brush is GradientBrush gradient && gradient.GradientStops.Count > 0)
        {
            GradientStop? low = null;
            GradientStop? high = null;
            // Finds the nearest stop at or below t and the nearest at or above t. Only stop
            // offsets are used; the gradient's start and end points are ignored and t is treated
            // as the position.
            foreach (var stop in gradient.GradientStops)
            {
                if (stop.Offset <= t && (low == null || stop.Offset >= low.Offset))
                {
                    low = stop;
                }

                if (stop.Offset >= t && (high == null || stop.Offset <= high.Offset))
                {
                    high = stop;
                }
            }

            // If t lies outside all stop offsets, the single nearest side is used on its own.
            low ??= high;
            high ??= low;
            if (low == null || high == null)
            {
                return fallback;
            }

            var span = high.Offset - low.Offset;
            // Stops at 0 and 1 with t = 0.25 blend 25% toward the upper stop. Coincident offsets
            // return the lower stop's color, avoiding a division by zero.
            return span <= 1e-9 ? low.Color : Lerp(low.Color, high.Color, (t - low.Offset) / span);
        }

        return fallback;
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Each channel is rounded separately. The result is always opaque, because FromRgb sets
        // full alpha.
        return Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t), (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>Snap a logical length so it lands an exact whole number of device pixels.</summary>
    private static double Snap(double v, double scale) => Math.Round(v * scale) / scale;

    /// <summary>
    /// Shared registration for the six brush properties: null default, and every change triggers a
    /// re-render.
    /// </summary>
    private static DependencyProperty RegBrush(string name) => DependencyProperty.Register(
        name, typeof(Brush), typeof(SegmentMap),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
}
