using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Pelbezo.App.Views.Settings;

/// <summary>The VM names the theme resource its row's swatch is drawn with; the view turns
/// that name into the resource itself. Null or an empty name gives null.</summary>
public sealed class ResourceLookupConverter: IValueConverter {
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		if (value is not string key || key.Length == 0) return null;
		return Application.Current?.TryFindResource(key);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}


/// <summary>Visible for true, non-empty text or any other non-null value; collapsed
/// otherwise. Pass "invert" as the parameter to flip.</summary>
public sealed class VisibleWhenConverter: IValueConverter {
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		bool visible = value switch {
			bool flag => flag,
			string text => text.Length > 0,
			_ => value is not null
		};
		if ((parameter is string p) && p.Contains("invert", StringComparison.OrdinalIgnoreCase))
			visible = !visible;
		return visible ? Visibility.Visible : Visibility.Collapsed;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}


/// <summary>The VM names a font family; the view turns that name into the WPF font it is
/// drawn with. An empty or missing name leaves the resource's own family in effect.</summary>
public sealed class FontFamilyConverter: IValueConverter {
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		if (value is not string name || name.Length == 0) return null;
		return new FontFamily(name);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}


/// <summary>True (a right-to-left UI) as WPF's RightToLeft flow direction, anything else as LeftToRight.</summary>
public sealed class RtlToFlowDirectionConverter: IValueConverter {
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is bool rtl && rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
