using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Pelbezo.App.ViewModels.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Views.Settings;

/// <summary>Shows the settings windows, modal or modeless, placed against a usable owner
/// window when there is one.</summary>
internal static class SettingsDialogs {
	/// <summary>Shows <paramref name="window"/> modally. It is owned by and centred on the
	/// owner window; when there is no owner window, it centres on the screen.</summary>
	public static bool? ShowModal(Window window, Window? owner) {
		var parent = ResolveOwner(owner, window);
		WorkArea.Fit(window, parent);
		if (parent is not null) {
			window.Owner = parent;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else {
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			window.ShowInTaskbar = true;
		}
		return window.ShowDialog();
	}

	/// <summary>Shows <paramref name="window"/> modeless, centred over the owner window while
	/// that is in its normal state, otherwise on the screen.</summary>
	public static void ShowModeless(Window window, Window? owner) {
		var parent = ResolveOwner(owner, window);
		WorkArea.Fit(window, parent);
		if ((parent is not null) && (parent.WindowState == WindowState.Normal) &&
			(!double.IsNaN(window.Width)) && (!double.IsNaN(window.Height))) {
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = parent.Left + System.Math.Max(0, (parent.ActualWidth - window.Width) / 2);
			window.Top = parent.Top + System.Math.Max(0, (parent.ActualHeight - window.Height) / 2);
		}
		else
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		window.ShowInTaskbar = true;
		window.Show();
		window.Activate();
	}

	/// <summary>The owner to fit and parent against - the chosen one when it is usable, else
	/// the main window, else none. Never the window itself.</summary>
	private static Window? ResolveOwner(Window? owner, Window self) {
		if ((owner is not null) && owner.IsVisible && !ReferenceEquals(owner, self))
			return owner;
		var main = AppHost.MainWindow;
		return (main is not null) && main.IsVisible && !ReferenceEquals(main, self) ? main : null;
	}

	/// <summary>Brings an already-open instance of <typeparamref name="T"/> to the front
	/// instead of stacking a second one, and lets the existing one be refreshed with
	/// whatever the caller knows now.</summary>
	public static bool ActivateExisting<T>(Action<T>? update = null) where T: Window {
		var existing = Application.Current?.Windows.OfType<T>().FirstOrDefault(w => w.IsLoaded);
		if (existing is null) return false;
		try { update?.Invoke(existing); }
		catch (Exception ex) { Log.Warn($"Updating the open {typeof(T).Name} failed", ex); }
		if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
		existing.Activate();
		return true;
	}

	public static void ShowThirdPartyNotices(Window? owner) {
		// The notices window is identical no matter where it is opened from, so reopening
		// it brings the existing one back rather than stacking duplicates.
		if (ActivateExisting<ThirdPartyNoticesWindow>()) return;
		Window window = null!;
		var vm = new ThirdPartyNoticesViewModel(
			new FolderNoticesSource(ThirdPartyNoticesViewModel.DefaultFolder),
			new WindowSettingsShell(() => window));
		window = new ThirdPartyNoticesWindow(vm);
		SettingsDialogs.ShowModal(window, owner);
	}
}

/// <summary>Layout helpers for the settings lists and combo boxes.</summary>
internal static class SettingsLayout {
	// Columns' own padding and the position of where the ListView's vertical scrollbar will start to show up
	private const double Reserve = 18;
	private const double ComboChrome = 44; // border, padding, and the dropdown arrow

	/// <summary>Sets the column at <paramref name="index"/> to the width left by the ListView's
	/// other columns and a fixed vertical-scrollbar reserve. No-op until the ListView has been
	/// laid out, so it is safe to call from a <see cref="FrameworkElement.SizeChanged"/>.</summary>
	public static void FillColumn(ListView list, int index, double minimum = 120) {
		if (list.View is not GridView grid) return;
		if (index < 0 || index >= grid.Columns.Count) return;
		if ((list.ActualWidth <= 0)) return;

		double used = 0;
		for (int i = 0; i < grid.Columns.Count; i++) {
			if (i == index) continue;
			used += double.IsNaN(grid.Columns[i].Width) ? grid.Columns[i].ActualWidth : grid.Columns[i].Width;
		}

		double width = System.Math.Max(minimum, System.Math.Floor(list.ActualWidth - used - Reserve));
		if (System.Math.Abs(grid.Columns[index].Width - width) >= 1)
			grid.Columns[index].Width = width;
	}

	/// <summary>Makes a ComboBox fit the longest of its items in the current UI language,
	/// refitting after each language switch; the handler is unsubscribed on Unloaded.</summary>
	public static void FitComboToItems(ComboBox combo, double minimum, double maximum) {
		void Fit() {
			if (!combo.IsLoaded) return;
			double longest = 0;
			foreach (var item in combo.Items)
				longest = System.Math.Max(longest, TextWidth(combo, item?.ToString() ?? ""));
			combo.Width = System.Math.Clamp(System.Math.Ceiling(longest + ComboChrome), minimum, maximum);
		}
		void OnLanguageChanged(object? sender, System.EventArgs e) =>
			combo.Dispatcher.BeginInvoke(Fit, System.Windows.Threading.DispatcherPriority.Loaded);

		combo.Loaded += (_, _) => { Fit(); Localization.LocalizationManager.LanguageChanged += OnLanguageChanged; };
		combo.Unloaded += (_, _) => Localization.LocalizationManager.LanguageChanged -= OnLanguageChanged;
	}

	/// <summary>The width <paramref name="text"/> needs when drawn with the control's font,
	/// at its current DPI and text direction.</summary>
	internal static double TextWidth(Control control, string text) {
		var typeface = new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch);
		var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
			control.FlowDirection, typeface, control.FontSize, Brushes.Black, new NumberSubstitution(),
			TextOptions.GetTextFormattingMode(control), VisualTreeHelper.GetDpi(control).PixelsPerDip);
		return formatted.WidthIncludingTrailingWhitespace;
	}
}
