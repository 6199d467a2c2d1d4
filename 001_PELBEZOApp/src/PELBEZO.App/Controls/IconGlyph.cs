using System.Windows.Media;

namespace Pelbezo.App.Controls;

/// <summary>
/// One glyph of the icon set, kept as a resource (<c>I.*</c> keys in Themes/Icons.xaml) so every icon reads
/// the same drawing: stroked outlines on a 24-unit grid, plus an optional area the duotone style tints.
/// </summary>
public sealed class IconGlyph
{
    private Geometry? _data;
    private Geometry? _tint;

    /// <summary>The outlines, drawn with round caps and joins in the icon's foreground.</summary>
    public Geometry? Data
    {
        get => _data;
        set => _data = Frozen(value);
    }

    /// <summary>The area filled faintly under the outlines when the icon is duotone; none leaves it plain.</summary>
    public Geometry? Tint
    {
        get => _tint;
        set => _tint = Frozen(value);
    }

    /// <summary>Glyphs are shared by every icon and every window, so their geometry is frozen once.</summary>
    private static Geometry? Frozen(Geometry? geometry)
    {
        if (geometry is { IsFrozen: false, CanFreeze: true })
            geometry.Freeze();
        return geometry;
    }
}
