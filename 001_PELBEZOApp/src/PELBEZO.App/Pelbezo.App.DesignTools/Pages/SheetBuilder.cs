/*
 * Static factories for review-page chrome: Page creates the scrolling host and hands out its
 * content panel, and the text, card, cell and swatch helpers produce parts to add to it. Styles
 * and the page background are attached with SetResourceReference, so they are looked up by key in
 * the resources in scope and follow later changes to those resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelbezo.App.DesignTools.Pages;

/// <summary>
/// Design-review chrome.
/// </summary>
internal static class SheetBuilder
{
    public static ScrollViewer Page(out StackPanel content)
    {
        // Content is forced left-to-right so the page layout does not follow an inherited
        // right-to-left direction.
        content = new StackPanel { Margin = new Thickness(28, 24, 28, 28), FlowDirection = FlowDirection.LeftToRight };
        // Horizontal scrolling is disabled, so the content panel is measured to the viewport width
        // instead of growing sideways; rows wider than that cannot be scrolled into view.
        var viewer = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        viewer.SetResourceReference(Control.BackgroundProperty, "Bg.Window");
        return viewer;
    }

    public static TextBlock Title(string text)
    {
        var block = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 4) };
        block.SetResourceReference(FrameworkElement.StyleProperty, "Type.Headline");
        return block;
    }

    public static TextBlock Subtitle(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0, 0, 0, 20),
            TextWrapping = TextWrapping.Wrap,
        };
        block.SetResourceReference(FrameworkElement.StyleProperty, "Type.Secondary");
        return block;
    }

    public static TextBlock Section(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0, 18, 0, 10),
        };
        block.SetResourceReference(FrameworkElement.StyleProperty, "Type.Section");
        return block;
    }

    public static Border Card(UIElement child, double padding = 16d)
    {
        var border = new Border
        {
            Child = child,
            Padding = new Thickness(padding),
        };
        border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return border;
    }

    /// <summary>
    /// ltr defaults to true; passing false flips only this caption to right-to-left. Ellipsis
    /// trimming takes effect only when the width is constrained, such as inside Cell's fixed-width
    /// panel.
    /// </summary>
    public static TextBlock Caption(string text, bool ltr = true)
    {
        var block = new TextBlock
        {
            Text = text,
            FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        block.SetResourceReference(FrameworkElement.StyleProperty, "Type.Caption");
        return block;
    }

    public static StackPanel Cell(UIElement visual, string caption, double width)
    {
        var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 8, 14) };
        // Centring is set on the caller's element itself, so the visual passed in is changed
        // rather than copied; visuals that are not FrameworkElements keep their default alignment.
        if (visual is FrameworkElement element)
            element.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(visual);
        panel.Children.Add(Caption(caption));
        return panel;
    }

    /// <summary>
    /// Unlike Card, Swatch sets its background, 6-unit corners and padding directly rather than
    /// through a resource style.
    /// </summary>
    public static Border Swatch(Brush background, UIElement child, double padding = 14d) => new()
    {
        Background = background,
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(padding),
        Child = child,
    };
}
