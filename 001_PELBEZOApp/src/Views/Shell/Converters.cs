using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pelbezo.App.Views.Shell;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var param = (parameter as string) ?? "";
        bool b = value is bool v && v;
        if (param.Contains("invert", StringComparison.OrdinalIgnoreCase)) b = !b;
        return b ? Visibility.Visible
             : param.Contains("hidden", StringComparison.OrdinalIgnoreCase) ? Visibility.Hidden
             : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool visible = value is Visibility vis && vis == Visibility.Visible;
        var param = (parameter as string) ?? "";
        return param.Contains("invert", StringComparison.OrdinalIgnoreCase) ? !visible : visible;
    }
}

/// <summary>
/// Visible when the value is non-null (and, for strings, non-empty).
/// Pass "invert" as the parameter to flip the result.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool present = value != null && value is not string s || value is string st && st.Length > 0;
        if ((parameter as string)?.Contains("invert", StringComparison.OrdinalIgnoreCase) == true)
            present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>True when the bound value renders as the parameter value (case-insensitive).</summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Splits the main-window status string at its last <c>" · "</c> separator so the
/// localized message and the tally can be styled independently. Parameter
/// <c>"Tail"</c> returns the part starting at the last separator, anything else
/// the part before it. Text without a separator is treated as an entirely
/// non-tally message.
/// </summary>
public sealed class StatusPartConverter : IValueConverter
{
    public const string Separator = " · ";

    /// <summary>Splits <paramref name="text"/> into (message, tally); tally empty when no separator.</summary>
    public static (string message, string tally) Split(string? text)
    {
        if (string.IsNullOrEmpty(text)) return ("", "");
        int i = text.LastIndexOf(Separator, StringComparison.Ordinal);
        if (i <= 0) return (text, "");
        // Only numeric tallies are split off — other " · " suffixes must stay with the message.
        string tail = text[i..];
        if (!tail.Any(char.IsAsciiDigit)) return (text, "");
        return (text[..i], tail);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var (message, tally) = Split(value as string);
        return string.Equals(parameter as string, "Tail", StringComparison.OrdinalIgnoreCase)
            ? tally : message;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Returns the first non-empty string among the bound values.
/// </summary>
public sealed class FirstNonEmptyConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.OfType<string>().FirstOrDefault(s => s.Length > 0);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => Array.Empty<object>();
}

/// <summary>Non-string or empty/whitespace value → "—" (em dash); otherwise the string itself.</summary>
public sealed class EmptyToDashConverter : IValueConverter
{
    public const string Dash = "—";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not string s || string.IsNullOrWhiteSpace(s) ? Dash : s;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Joiner: empty when the value is not a non-empty string, otherwise the parameter
/// (empty when none) so the separator never precedes an empty item.
/// </summary>
public sealed class SeparatorIfTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool present = value is string s && s.Length > 0;
        return present ? (parameter as string) ?? "" : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
