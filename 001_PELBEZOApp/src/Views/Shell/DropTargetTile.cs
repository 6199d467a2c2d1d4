using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Controls;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// The drop tile: the logo mark (Lime variant while a download is active) on a
/// rounded tile; the ring shows and the tile brightens on drag highlight.
/// </summary>
public partial class DropTargetTile : UserControl
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(DropTargetTile),
            new PropertyMetadata(false, (d, e) =>
                ((DropTargetTile)d).Mark.Variant = (bool)e.NewValue ? LogoVariant.Lime : LogoVariant.Default));

    public static readonly DependencyProperty IsDropHighlightedProperty =
        DependencyProperty.Register(nameof(IsDropHighlighted), typeof(bool), typeof(DropTargetTile),
            new PropertyMetadata(false, (d, e) => ((DropTargetTile)d).ApplyHighlight((bool)e.NewValue)));

    public DropTargetTile()
    {
        InitializeComponent();
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool IsDropHighlighted
    {
        get => (bool)GetValue(IsDropHighlightedProperty);
        set => SetValue(IsDropHighlightedProperty, value);
    }

    private void ApplyHighlight(bool on)
    {
        // Brighter surface + visible ring.
        DropRing.Opacity = on ? 1 : 0;
        Tile.SetResourceReference(Border.BackgroundProperty, on ? "Accent.Soft" : "Bg.Popup");
    }
}
