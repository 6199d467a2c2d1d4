/*
 * Renders the brand artwork and writes it as icon and PNG files under an assets directory.
 * ExportAsync creates the directory tree, then renders each asset in turn through RenderLogo or
 * RenderWizardImage and saves it with WriteIconAsync or WritePngAsync. Each asset is rendered at
 * 96 DPI, so one DIP equals one output pixel. Wizard images lay out a 202×386 design and scale it
 * to each target size. DrawSpaced and DrawSegmentMotif draw in that design's coordinates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelbezo.App.Controls;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// Renders the brand asset set (icons, logos, extension icons and installer images) under assets/ from LogoMark.Draw.
/// </summary>
public static class BrandExporter
{
    /// <summary>
    /// Each entry becomes one image frame inside app.ico, so this list sets both the frame sizes
    /// and the frame order.
    /// </summary>
    public static readonly int[] AppIconSizes = [16, 20, 24, 32, 40, 48, 64, 128, 256];
    public static readonly int[] TrayIconSizes = [16, 20, 24, 32, 40, 48, 64];
    public static readonly int[] LogoPngSizes = [32, 48, 64, 96, 128, 256, 512, 1024];
    public static readonly int[] ExtensionSizes = [16, 32, 48, 128];
    /// <summary>
    /// Installer wizard images keyed by scale percent, each rendered at the given pixel size and
    /// saved as WizardImage-{Percent}.png plus a dark twin.
    /// </summary>
    public static readonly (int Percent, int Width, int Height)[] WizardImageSizes =
    [
        (100, 202, 386), (125, 269, 515), (150, 336, 643), (175, 403, 772),
        (200, 430, 824), (225, 498, 953), (250, 534, 1022)
    ];
    public static readonly (int Percent, int Size)[] WizardSmallImageSizes =
    [
        (100, 58), (125, 77), (150, 97), (175, 116), (200, 124), (225, 143), (250, 159)
    ];

    /// <summary>
    /// Awaits every write in sequence, so cancellation through ct stops at the next file write.
    /// Files written before that point stay on disk. The method always returns 0 when it completes.
    /// </summary>
    public static async Task<int> ExportAsync(string assetsDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(assetsDir);
        // FullName gives an absolute path. CreateDirectory returns the existing folder when it is
        // already there, so a second export overwrites files rather than failing.
        var installer = Directory.CreateDirectory(Path.Combine(assetsDir, "Installer")).FullName;
        var extension = Directory.CreateDirectory(Path.Combine(assetsDir, "Extension")).FullName;

        await WriteIconAsync(Path.Combine(assetsDir, "app.ico"), AppIconSizes, LogoVariant.Normal, ct);
        await WriteIconAsync(Path.Combine(assetsDir, "tray.ico"), TrayIconSizes, LogoVariant.Normal, ct);
        await WriteIconAsync(Path.Combine(assetsDir, "tray-active.ico"), TrayIconSizes, LogoVariant.Active, ct);
        foreach (var size in LogoPngSizes)
            await WritePngAsync(Path.Combine(assetsDir, $"logo-{size}.png"), RenderLogo(size, LogoVariant.Normal), ct);

        foreach (var size in ExtensionSizes)
        {
            // The 128 slot carries 96px artwork with transparent padding on every side; every other size keeps the full mark.
            var bitmap = size == 128 ? RenderLogo(128, LogoVariant.Normal, 96) : RenderLogo(size, LogoVariant.Normal);
            await WritePngAsync(Path.Combine(extension, $"icon-{size}.png"), bitmap, ct);
        }

        // Each percent yields a light and a dark image at identical pixel dimensions.
        foreach (var (pct, w, h) in WizardImageSizes)
        {
            await WritePngAsync(Path.Combine(installer, $"WizardImage-{pct}.png"), RenderWizardImage(w, h, dark: false), ct);
            await WritePngAsync(Path.Combine(installer, $"WizardImageDark-{pct}.png"), RenderWizardImage(w, h, dark: true), ct);
        }

        // The artwork fills 86% of the canvas. For example, at size 58, Math.Round(49.88) gives
        // 50px, which leaves 4px of transparent margin on each side.
        foreach (var (pct, size) in WizardSmallImageSizes)
            await WritePngAsync(Path.Combine(installer, $"WizardSmallImage-{pct}.png"),
                RenderLogo(size, LogoVariant.Normal, (int)Math.Round(size * 0.86)), ct);

        return 0;
    }

    /// <summary>
    /// Renders the mark centered in a square canvas; artwork may be smaller than the canvas (safe zone) with no backplate under it.
    /// </summary>
    public static BitmapSource RenderLogo(int size, LogoVariant variant, int? artwork = null)
    {
        // With no artwork size, the mark fills the whole canvas and the offset below is zero.
        var inner = artwork ?? size;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Halves the leftover space to center the mark; at 128 with 96 artwork the offset is
            // 16 on both axes.
            var offset = (size - inner) / 2d;
            dc.PushTransform(new TranslateTransform(offset, offset));
            LogoMark.Draw(dc, inner, inner, variant, null);
            dc.Pop();
        }

        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        // Freezing makes the bitmap read-only before it is returned to encoders.
        bmp.Freeze();
        return bmp;
    }

    public static BitmapSource RenderWizardImage(int width, int height, bool dark)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Scale factor against the 202×386 design, taking the smaller ratio so the layout fits
            // both axes. At 269×515 the ratios are about 1.3317 and 1.3342, so s is 1.3317.
            var s = Math.Min(width / 202d, height / 386d);
            var backplate = new LinearGradientBrush(
                dark ? Color.FromRgb(23, 34, 54) : Color.FromRgb(43, 125, 240),
                dark ? Color.FromRgb(12, 16, 23) : Color.FromRgb(15, 67, 166),
                new Point(0.2, 0), new Point(0.8, 1));
            backplate.Freeze();
            dc.DrawRectangle(backplate, null, new Rect(0, 0, width, height));

            // Light bloom: white in light, brand glow #2f74e8 in dark, opacity 0.25 / 0.333, centered 30% down.
            var bloom = new RadialGradientBrush(
                dark ? Color.FromArgb(85, 47, 116, 232) : Color.FromArgb(64, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255))
            { Center = new Point(0.5, 0.3), GradientOrigin = new Point(0.5, 0.3), RadiusX = 0.85, RadiusY = 0.45 };
            bloom.Freeze();
            dc.DrawRectangle(bloom, null, new Rect(0, 0, width, height));

            // Centers the scaled design inside the canvas; on the axis that did not limit s, the
            // slack is split evenly (about 0.48px vertically at 269×515).
            dc.PushTransform(new TranslateTransform((width - 202 * s) / 2, (height - 386 * s) / 2));
            dc.PushTransform(new ScaleTransform(s, s));

            // 108 units wide, so (202 − 108) / 2 = 47 units of margin each side within the design
            // width; the mark's top sits 78 units down.
            const double mark = 108;
            dc.PushTransform(new TranslateTransform((202 - mark) / 2, 78));
            LogoMark.Draw(dc, mark, mark * s, LogoVariant.Glyph, Brushes.White);
            dc.Pop();

            // Passes s as pixelsPerDip so glyph shaping matches the scaled output resolution.
            DrawSpaced(dc, "PELBEZO", 22, FontWeights.SemiBold, Brushes.White, 4, 202, 206, s);
            DrawSpaced(dc, "DOWNLOAD MANAGER", 8.5, FontWeights.Normal,
                new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)), 2.2, 202, 236, s);

            // A lane 130 units wide starting at 36 is centered in the 202-unit design, since (202
            // − 130) / 2 = 36.
            DrawSegmentMotif(dc, new Rect(36, 318, 130, 7), dark);

            // Pops the scale and then the centering translation pushed before the mark, restoring
            // the untransformed context.
            dc.Pop(); dc.Pop();
        }

        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Letter-spaced glyphs are drawn one at a time so <paramref name="spacing"/> is exact rather than tracking-approximated.
    /// </summary>
    private static void DrawSpaced(DrawingContext dc, string text, double size, FontWeight weight, Brush brush, double spacing, double boxWidth, double y, double pixelsPerDip)
    {
        var face = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
        var glyphs = text.Select(ch => new FormattedText(ch.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, pixelsPerDip)).ToArray();
        // The width is the sum of glyph advances plus one spacing per gap. For example, "PELBEZO"
        // has 7 glyphs, which means 6 gaps of 4 units.
        var total = glyphs.Sum(g => g.WidthIncludingTrailingWhitespace) + spacing * (glyphs.Length - 1);
        // Centers the run inside boxWidth; a run wider than the box gets a negative start and
        // overhangs both sides equally.
        var x = (boxWidth - total) / 2;
        foreach (var glyph in glyphs)
        {
            dc.DrawText(glyph, new Point(x, y));
            x += glyph.WidthIncludingTrailingWhitespace + spacing;
        }
    }

    /// <summary>
    /// Four quarter-width segments on a dim track, each filled less than the one before, with a boundary rule at each interior segment start and a 1.5px lead at the end of each partial fill.
    /// </summary>
    private static void DrawSegmentMotif(DrawingContext dc, Rect lane, bool dark)
    {
        var gap = new SolidColorBrush(Color.FromArgb(dark ? (byte)48 : (byte)56, 255, 255, 255));
        var bg = new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(127, 228, 255), 90);
        var boundary = new SolidColorBrush(Color.FromRgb(240, 90, 140));
        var wire = new SolidColorBrush(Color.FromRgb(74, 224, 143));
        gap.Freeze(); bg.Freeze(); boundary.Freeze(); wire.Freeze();
        // The rounded track covers the whole lane; segment fills are drawn over it.
        dc.DrawRoundedRectangle(gap, null, lane, 1.5, 1.5);
        var starts = new[] { 0.0, 0.25, 0.5, 0.75 };
        var factors = new[] { 1.0, 0.82, 0.55, 0.30 };
        for (var i = 0; i < starts.Length; i++)
        {
            // Segments begin at quarter points; with a 130-wide lane, segment 1 starts 32.5 units
            // in and fills 130 × 0.25 × 0.82 = 26.65 units.
            var x = lane.X + lane.Width * starts[i];
            var width = lane.Width * 0.25 * factors[i];
            // All four segments share one brush, so every segment is filled with the same
            // gradient.
            dc.DrawRectangle(bg, null, new Rect(x, lane.Y, width, lane.Height));
            // Boundary rule at each interior segment start
            if (i > 0) dc.DrawRectangle(boundary, null, new Rect(x, lane.Y, 1.0, lane.Height));
            // 1.5px lead at the end of each partially filled segment
            if (factors[i] < 1) dc.DrawRectangle(wire, null, new Rect(x + width - 1.5, lane.Y, 1.5, lane.Height));
        }
    }

    #region I/O

    private static async Task WriteIconAsync(string path, int[] sizes, LogoVariant variant, CancellationToken ct)
    {
        // Renders one bitmap per size in the given order, then IcoWriter packs them into a single
        // icon in memory before the file write.
        var bitmaps = sizes.Select(s => RenderLogo(s, variant)).ToArray();
        using var ms = new MemoryStream();
        IcoWriter.Write(ms, bitmaps);
        await File.WriteAllBytesAsync(path, ms.ToArray(), ct);
    }

    private static async Task WritePngAsync(string path, BitmapSource bitmap, CancellationToken ct)
    {
        // One frame per PNG; encoding into a MemoryStream lets the file write itself honor the
        // cancellation token.
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        enc.Save(ms);
        await File.WriteAllBytesAsync(path, ms.ToArray(), ct);
    }
    #endregion
}
