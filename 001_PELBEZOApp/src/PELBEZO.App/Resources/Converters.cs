/*
 * Defines two one-way WPF value converters. One maps whether a value is present to Visibility, and
 * the other wraps an ImageSource in a centred, frozen UniformToFill brush. ConvertBack returns
 * Binding.DoNothing in both, so edits on the target never reach the source.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Pelbezo.App.Resources;

/// <summary>Shows the element only when the value is present and, for a string, non-empty
/// (inverted when parameter is "invert").</summary>
public sealed class HasValueToVisibleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // For example, null and "" count as absent, while 0 or false count as present because only
        // strings are checked for content.
        var has = value switch
        {
            null => false,
            string s => s.Length > 0,
            _ => true
        };

        var cfg = parameter as string;
        // The match ignores case, so "Invert" also inverts; any other parameter is ignored.
        if (cfg is not null && cfg.Equals("invert", StringComparison.OrdinalIgnoreCase))
            has = !has;

        // Collapsed, unlike Hidden, also gives up the element's layout space.
        return has ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}


/// <summary>Image → filled image brush (UniformToFill).</summary>
public sealed class ThumbnailBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // For a non-image value, the converter returns null, so the target gets no brush.
        if (value is not ImageSource img) return null!;
        var brush = new ImageBrush(img)
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };
        // A frozen brush cannot change and can be shared across threads.
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
