namespace Pelbezo.App.Controls;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>Rebinds a title's FlowDirection from its text, since XAML can't detect direction statically.</summary>
public sealed class TextDirectionConverter : IValueConverter
{
    // All the counting lives in Ui.DetectDirection, so every caller agrees
    // about the direction of a string.

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Ui.DetectDirection(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
