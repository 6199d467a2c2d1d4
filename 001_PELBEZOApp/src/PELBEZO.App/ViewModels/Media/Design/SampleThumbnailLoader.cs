using System.Windows;
using System.Windows.Media;

namespace Pelbezo.App.ViewModels.Media.Design;

/// <summary>
/// Thumbnails for the snapshots without the network: a 16:9 picture drawn in memory, its colours taken from the
/// address, so each row has its own and the same address always looks the same.
/// </summary>
public sealed class SampleThumbnailLoader : IThumbnailLoader
{
    public Task<ImageSource?> LoadAsync(string url, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A stable hash (string.GetHashCode differs between runs).
        uint hash = 2166136261;
        foreach (var ch in url) hash = (hash ^ ch) * 16777619;
        var hue = hash % 360;
        var top = FromHue(hue, 0.55);
        var bottom = FromHue((hue + 40) % 360, 0.30);

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new LinearGradientBrush(top, bottom, 90), null, new RectangleGeometry(new Rect(0, 0, 160, 90))));
        // A play mark in the middle, as a video frame shows it.
        var mark = new StreamGeometry();
        using (var ctx = mark.Open())
        {
            ctx.BeginFigure(new Point(72, 33), true, true);
            ctx.LineTo(new Point(92, 45), true, false);
            ctx.LineTo(new Point(72, 57), true, false);
        }
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), null, mark));
        var image = new DrawingImage(group);
        image.Freeze();
        return Task.FromResult<ImageSource?>(image);
    }

    /// <summary>A colour of the given hue at full saturation and the given lightness.</summary>
    private static Color FromHue(double hue, double lightness)
    {
        var c = (1 - Math.Abs(2 * lightness - 1));
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = lightness - c / 2;
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
