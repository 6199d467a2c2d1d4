namespace Pelbezo.App.Controls;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

/// <summary>
/// Nested <see cref="TreeViewItem"/> depth as leading margin: <c>Base + Indent * depth</c>.
/// </summary>
public sealed class TreeIndentConverter : IValueConverter
{
    /// <summary>Leading margin at depth 0.</summary>
    public double Base { get; set; }

    /// <summary>Px per nesting level.</summary>
    public double Indent { get; set; } = 16;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var depth = value is TreeViewItem item ? DepthOf(item) : 0;
        return new Thickness(Base + depth * Indent, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>How many <see cref="TreeViewItem"/>s contain <paramref name="item"/>.</summary>
    public static int DepthOf(TreeViewItem item)
    {
        var depth = 0;
        DependencyObject current = item;
        while (ItemsControl.ItemsControlFromItemContainer(current) is TreeViewItem parent)
        {
            depth++;
            current = parent;
        }
        return depth;
    }
}
