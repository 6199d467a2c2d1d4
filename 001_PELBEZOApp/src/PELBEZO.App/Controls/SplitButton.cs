using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Pelbezo.App.Controls;

/// <summary>
/// A button with a drop-down part: a click on the main part is a normal <see cref="ButtonBase.Click"/>, a click on
/// the arrow (the last <see cref="ArrowWidth"/> pixels), F4 or Alt+Down opens its <see cref="FrameworkElement.ContextMenu"/>
/// below it. Right-click opens the same menu, as any context menu does.
/// </summary>
public sealed class SplitButton : Button
{
    public static readonly DependencyProperty ArrowWidthProperty = DependencyProperty.Register(
        nameof(ArrowWidth), typeof(double), typeof(SplitButton), new FrameworkPropertyMetadata(24d));

    /// <summary>Width of the arrow part at the button's trailing edge.</summary>
    public double ArrowWidth
    {
        get => (double)GetValue(ArrowWidthProperty);
        set => SetValue(ArrowWidthProperty, value);
    }

    protected override void OnClick()
    {
        // The mouse is still over the button when a mouse click fires; one that landed on the arrow opens the menu
        // instead. Space and Enter are plain clicks wherever the pointer rests.
        if (InputManager.Current.MostRecentInputDevice is MouseDevice && IsMouseOver && IsOverArrow(Mouse.GetPosition(this)))
        {
            OpenMenu();
            return;
        }
        base.OnClick();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F4 || (e.Key == Key.System && e.SystemKey == Key.Down))
        {
            OpenMenu();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>The arrow sits at the trailing edge; a right-to-left layout mirrors the coordinates with it.</summary>
    private bool IsOverArrow(Point p) => p.X >= ActualWidth - ArrowWidth;

    private void OpenMenu()
    {
        if (ContextMenu is not { } menu)
            return;
        menu.PlacementTarget = this;
        menu.Placement = PlacementMode.Bottom;
        menu.FlowDirection = FlowDirection;
        menu.IsOpen = true;
    }
}
