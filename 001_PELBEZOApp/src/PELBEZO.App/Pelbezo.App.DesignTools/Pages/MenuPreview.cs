using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Pelbezo.App.DesignTools.Pages;

/// <summary>
/// A real WPF menu surface for previews. Separators without a style of their own get the
/// menu's separator style.
/// </summary>
public sealed class MenuPreview : MenuBase
{
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is Separator separator
            && separator.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            separator.SetResourceReference(FrameworkElement.StyleProperty, MenuItem.SeparatorStyleKey);
    }
}
