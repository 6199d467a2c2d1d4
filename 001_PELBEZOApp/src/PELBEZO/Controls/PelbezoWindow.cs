/*
 * Provides a WPF window that draws its own title bar while WindowChrome keeps native resizing and
 * snapping, plus a caption button whose hover and press visuals are driven from native messages.
 * Caller-set dependency properties (resize mode, dialog flag, title bar height, Mica) feed
 * UpdateChrome, which rewrites the attached WindowChrome. Read-only properties such as
 * LooksActive, MaximizedInset, IsTitleBarCompact and CanMaximize are recomputed by the window's
 * event overrides for the template to bind to. Native work waits for OnSourceInitialized, which
 * stores the handle, applies DWM attributes and installs WndProc; methods needing the handle
 * return early until then. WndProc answers hit tests over the maximize button so the OS treats it
 * as a native maximize button, and mirrors its hot and pressed state onto CaptionButton.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Pelbezo.App.Localization;
using Pelbezo.App.Themes;
using Pelbezo.App.Themes.Interop;
using Button = System.Windows.Controls.Button;

namespace Pelbezo.App.Controls;

/// <summary>
/// The PELBEZO application window: Mica on Win11, draggable custom title bar in place
/// of native caption, native resize + snap. When maximized, content is inset by the
/// native frame width; the minimize/maximize/close buttons are the only deviation
/// from the native caption.
/// </summary>
public class PelbezoWindow : Window
{
	public static readonly DependencyProperty TitleBarContentProperty = DependencyProperty.Register(nameof(TitleBarContent), typeof(object), typeof(PelbezoWindow), new PropertyMetadata(null));
	public static readonly DependencyProperty TitleBarTrailingContentProperty = DependencyProperty.Register(nameof(TitleBarTrailingContent), typeof(object), typeof(PelbezoWindow), new PropertyMetadata(null));
	/// <summary>
	/// Rejects negative and infinite widths, and NaN too, since NaN fails the d &gt;= 0 test.
	/// </summary>
	public static readonly DependencyProperty TitleBarTrailingMinWidthProperty = DependencyProperty.Register(nameof(TitleBarTrailingMinWidth), typeof(double), typeof(PelbezoWindow), new PropertyMetadata(0.0), v => v is double d && d >= 0 && !double.IsInfinity(d));
	/// <summary>
	/// Changing the height pushes it into WindowChrome.CaptionHeight through UpdateChrome, so the
	/// draggable strip matches the drawn title bar.
	/// </summary>
	public static readonly DependencyProperty TitleBarHeightProperty = DependencyProperty.Register(nameof(TitleBarHeight), typeof(double), typeof(PelbezoWindow),
		new PropertyMetadata(40.0, (d, _) => ((PelbezoWindow)d).UpdateChrome()));

	public static readonly DependencyProperty ShowTitleProperty = DependencyProperty.Register(nameof(ShowTitle), typeof(bool), typeof(PelbezoWindow), new PropertyMetadata(true));
	public static readonly DependencyProperty ShowIconProperty = DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(PelbezoWindow), new PropertyMetadata(true));
	/// <summary>
	/// Marks this window as a modal dialog: no resizing, no minimize/maximize, no
	/// taskbar entry, centered on its owner, Escape closes it when no cancel button
	/// does. Values already set locally (e.g. in XAML) are kept.
	/// </summary>
	public static readonly DependencyProperty IsDialogProperty = DependencyProperty.Register(nameof(IsDialog), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(false, OnIsDialogChanged));
	/// <summary>
	/// Applies DWM Mica once the window handle exists.
	/// </summary>
	public static readonly DependencyProperty UseMicaProperty = DependencyProperty.Register(nameof(UseMica), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(true, (d, _) => ((PelbezoWindow)d).ApplyBackdrop()));
	/// <summary>
	/// Set only by ApplyBackdrop from the outcome of the backdrop attribute call; UpdateChrome
	/// reads it to choose the glass frame thickness.
	/// </summary>
	private static readonly DependencyPropertyKey IsBackdropActivePropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsBackdropActive), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(false));
	public static readonly DependencyProperty IsBackdropActiveProperty = IsBackdropActivePropertyKey.DependencyProperty;
	public static readonly DependencyProperty AlwaysLooksActiveProperty = DependencyProperty.Register(nameof(AlwaysLooksActive), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(false, (d, _) => ((PelbezoWindow)d).UpdateLooksActive()));
	/// <summary>
	/// Recomputed on activation, deactivation and AlwaysLooksActive changes as IsActive OR
	/// AlwaysLooksActive.
	/// </summary>
	private static readonly DependencyPropertyKey LooksActivePropertyKey = DependencyProperty.RegisterReadOnly(nameof(LooksActive), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(false));
	public static readonly DependencyProperty LooksActiveProperty = LooksActivePropertyKey.DependencyProperty;
	/// <summary>
	/// Defaults to true only before Windows 11; UpdateMaximizedState also turns it off while
	/// maximized.
	/// </summary>
	private static readonly DependencyPropertyKey ShowWindowBorderPropertyKey = DependencyProperty.RegisterReadOnly(nameof(ShowWindowBorder), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(!OsInfo.IsWindows11));
	public static readonly DependencyProperty ShowWindowBorderProperty = ShowWindowBorderPropertyKey.DependencyProperty;
	/// <summary>
	/// Zero unless the window is maximized and has a handle; then it is the native frame plus
	/// padded border, converted to DIPs.
	/// </summary>
	private static readonly DependencyPropertyKey MaximizedInsetPropertyKey = DependencyProperty.RegisterReadOnly(nameof(MaximizedInset), typeof(Thickness), typeof(PelbezoWindow),
		new PropertyMetadata(default(Thickness)));
	public static readonly DependencyProperty MaximizedInsetProperty = MaximizedInsetPropertyKey.DependencyProperty;
	/// <summary>
	/// Viewport width (effective px) below which center content compacts
	/// (<see cref="IsTitleBarCompact"/>). 0 disables compaction.
	/// </summary>
	public static readonly DependencyProperty CompactTitleBarWidthProperty = DependencyProperty.Register(nameof(CompactTitleBarWidth), typeof(double), typeof(PelbezoWindow),
		new PropertyMetadata(0.0, (d, _) => ((PelbezoWindow)d).UpdateCompact()));
	private static readonly DependencyPropertyKey IsTitleBarCompactPropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsTitleBarCompact), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(false));
	public static readonly DependencyProperty IsTitleBarCompactProperty = IsTitleBarCompactPropertyKey.DependencyProperty;
	/// <summary>
	/// Both Can* keys are written only by OnResizeModeChanged; their true defaults match the
	/// initial CanResize mode of a non-dialog window.
	/// </summary>
	private static readonly DependencyPropertyKey CanMinimizePropertyKey = DependencyProperty.RegisterReadOnly(nameof(CanMinimize), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(true));
	public static readonly DependencyProperty CanMinimizeProperty = CanMinimizePropertyKey.DependencyProperty;
	private static readonly DependencyPropertyKey CanMaximizePropertyKey = DependencyProperty.RegisterReadOnly(nameof(CanMaximize), typeof(bool), typeof(PelbezoWindow),
		new PropertyMetadata(true));
	public static readonly DependencyProperty CanMaximizeProperty = CanMaximizePropertyKey.DependencyProperty;

	static PelbezoWindow()
	{
		// Overriding the metadata hooks every ResizeMode change, so CanMinimize, CanMaximize and
		// the resize border follow it.
		ResizeModeProperty.OverrideMetadata(typeof(PelbezoWindow), new FrameworkPropertyMetadata(ResizeMode.CanResize, (d, _) => ((PelbezoWindow)d).OnResizeModeChanged()));
	}

	/// <summary>
	/// Zero until OnSourceInitialized; ApplyBackdrop, OnThemeChanged and UpdateMaximizedState treat
	/// zero as no native window yet.
	/// </summary>
	private nint _hwnd;
	private HwndSource? _source;
	private TitleBar? _titleBar;

	public PelbezoWindow()
	{
		SetResourceReference(StyleProperty, typeof(PelbezoWindow));
		UseLayoutRounding = true;
		LocalizationManager.ApplyToWindow(this);
		// Custom template hides the native caption; WindowChrome retains resizing and
		// snap (maximizedInset spans the native resize border so it stays on-screen).
		WindowChrome.SetWindowChrome(this, new WindowChrome
		{
			CaptionHeight = TitleBarHeight,
			ResizeBorderThickness = new Thickness(6),
			GlassFrameThickness = new Thickness(0, 0, 0, 1),
			CornerRadius = default,
			UseAeroCaptionButtons = false,
			NonClientFrameEdges = NonClientFrameEdges.None,
		});
		// The CanExecute handlers read the read-only flags, so controls bound to these commands
		// disable when resize mode or IsDialog forbid the action; restore shares the maximize
		// flag.
		CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this), (_, e) => e.CanExecute = CanMinimize));
		CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) => SystemCommands.MaximizeWindow(this), (_, e) => e.CanExecute = CanMaximize));
		CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, (_, _) => SystemCommands.RestoreWindow(this), (_, e) => e.CanExecute = CanMaximize));
		CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
		CommandBindings.Add(new CommandBinding(SystemCommands.ShowSystemMenuCommand, OnShowSystemMenu));
		// Visibility changes here and state changes in OnStateChanged both feed ReportPresentable.
		IsVisibleChanged += (_, _) => ReportPresentable();
		Closed += (_, _) =>
		{
			// ThemeManager.ThemeChanged is static, so without this the closed window would stay
			// referenced and keep receiving theme changes.
			ThemeManager.ThemeChanged -= OnThemeChanged;
			StripeClock.RemoveHost(this);
			_source?.RemoveHook(WndProc);
		};
	}

	/// <summary>Content of the title bar (menu bar / tabs).</summary>
	public object? TitleBarContent
	{
		get => GetValue(TitleBarContentProperty);
		set => SetValue(TitleBarContentProperty, value);
	}

	/// <summary>Content right of the caption buttons (tray icon / tray clock).</summary>
	public object? TitleBarTrailingContent
	{
		get => GetValue(TitleBarTrailingContentProperty);
		set => SetValue(TitleBarTrailingContentProperty, value);
	}

	/// <summary>
	/// Width of the trailing area (clock slot): caption buttons never overlay it;
	/// <see cref="TitleBarContent"/> mid-row right-clips instead.
	/// </summary>
	public double TitleBarTrailingMinWidth
	{
		get => (double)GetValue(TitleBarTrailingMinWidthProperty);
		set => SetValue(TitleBarTrailingMinWidthProperty, value);
	}

	public double TitleBarHeight
	{
		get => (double)GetValue(TitleBarHeightProperty);
		set => SetValue(TitleBarHeightProperty, value);
	}

	public bool ShowTitle
	{
		get => (bool)GetValue(ShowTitleProperty);
		set => SetValue(ShowTitleProperty, value);
	}

	public bool ShowIcon
	{
		get => (bool)GetValue(ShowIconProperty);
		set => SetValue(ShowIconProperty, value);
	}

	public bool IsDialog
	{
		get => (bool)GetValue(IsDialogProperty);
		set => SetValue(IsDialogProperty, value);
	}

	public bool UseMica
	{
		get => (bool)GetValue(UseMicaProperty);
		set => SetValue(UseMicaProperty, value);
	}

	public bool IsBackdropActive => (bool)GetValue(IsBackdropActiveProperty);

	public bool AlwaysLooksActive
	{
		get => (bool)GetValue(AlwaysLooksActiveProperty);
		set => SetValue(AlwaysLooksActiveProperty, value);
	}

	public bool LooksActive => (bool)GetValue(LooksActiveProperty);

	public bool ShowWindowBorder => (bool)GetValue(ShowWindowBorderProperty);

	public Thickness MaximizedInset => (Thickness)GetValue(MaximizedInsetProperty);

	public bool CanMinimize => (bool)GetValue(CanMinimizeProperty);

	public double CompactTitleBarWidth
	{
		get => (double)GetValue(CompactTitleBarWidthProperty);
		set => SetValue(CompactTitleBarWidthProperty, value);
	}

	public bool IsTitleBarCompact => (bool)GetValue(IsTitleBarCompactProperty);

	public bool CanMaximize => (bool)GetValue(CanMaximizeProperty);

	/// <summary>The title bar part; available after template application.</summary>
	public TitleBar? TitleBarPart => _titleBar;

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// Stays null when the template has no matching TitleBar; WndProc then finds no maximize
		// button and skips its caption handling.
		_titleBar = GetTemplateChild("PART_TitleBar") as TitleBar;
		// Force default styles to apply before the first layout pass
		_titleBar?.ApplyTemplate();
	}

	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		UpdateLooksActive();
	}

	protected override void OnDeactivated(EventArgs e)
	{
		base.OnDeactivated(e);
		UpdateLooksActive();
	}

	private void UpdateLooksActive() => SetValue(LooksActivePropertyKey, IsActive || AlwaysLooksActive);

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		// The handle first exists here, which is why the DWM calls and the message hook are set up
		// in this method rather than in the constructor.
		_hwnd = new WindowInteropHelper(this).Handle;
		ThemeManager.SetDwmDarkMode(_hwnd, ThemeManager.IsDark);
		if (OsInfo.IsWindows11)
		{
			// Request rounded window corners (DWMWCP_ROUND = 2).
			int wcp = 2;
			NativeMethods.DwmSetWindowAttribute(_hwnd, NativeMethods.DwmwaWindowCornerPreference, ref wcp, sizeof(int));
		}
		// ApplyBackdrop and UpdateMaximizedState returned early while _hwnd was zero, so they run
		// again here to apply their real values.
		ApplyBackdrop();
		UpdateTextFormatting(VisualTreeHelper.GetDpi(this));
		UpdateMaximizedState();
		_source = HwndSource.FromHwnd(_hwnd);
		_source?.AddHook(WndProc);
		ThemeManager.ThemeChanged += OnThemeChanged;
	}

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		if (sizeInfo.WidthChanged)
			UpdateCompact();
	}

	/// <summary>
	/// Example: with CompactTitleBarWidth 700, a width of 650 compacts and 700 does not; a zero
	/// threshold, or a window not yet laid out (ActualWidth 0), is never compact.
	/// </summary>
	private void UpdateCompact() => SetValue(IsTitleBarCompactPropertyKey,
		CompactTitleBarWidth > 0 && ActualWidth > 0 && ActualWidth < CompactTitleBarWidth);

	protected override void OnStateChanged(EventArgs e)
	{
		base.OnStateChanged(e);
		UpdateMaximizedState();
		ReportPresentable();
	}

	protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
	{
		base.OnDpiChanged(oldDpi, newDpi);
		// DPI changes alter the frame metrics in device pixels, so the maximized inset is
		// recomputed along with the text mode.
		UpdateTextFormatting(newDpi);
		UpdateMaximizedState();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Only an unhandled, unmodified Escape in a dialog reaches the close logic; Shift+Escape
		// or an already handled key is left alone.
		if (e.Handled || !IsDialog || e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None)
			return;
		// A visible, enabled cancel button handles Escape itself
		if (HasCancelButton(this))
			return;
		e.Handled = true;
		// False is the cancel result, the same a cancel button would give.
		CloseDialog(false);
	}

	/// <summary>Closes a modal (ShowDialog) or modeless (Show/ShowDialog=false) window with a result.</summary>
	public void CloseDialog(bool? result)
	{
		// IsThreadModal means some modal loop is running on this thread, not necessarily for this
		// window; the catch covers a window shown with Show while another dialog is modal.
		if (ComponentDispatcher.IsThreadModal)
		{
			// Setting DialogResult throws InvalidOperationException on a window
			// that was not opened via ShowDialog
			try { DialogResult = result; }
			catch (InvalidOperationException) { Close(); }
		}
		else
			Close();
	}

	/// <summary>
	/// Depth-first search of the visual tree that stops at the first cancel button that is enabled
	/// and visible, so disabled or hidden ones do not suppress Escape.
	/// </summary>
	private static bool HasCancelButton(DependencyObject root)
	{
		int count = VisualTreeHelper.GetChildrenCount(root);
		for (int i = 0; i < count; i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			if (child is Button { IsCancel: true, IsEnabled: true, IsVisible: true })
				return true;
			if (HasCancelButton(child))
				return true;
		}
		return false;
	}

	private static void OnIsDialogChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var window = (PelbezoWindow)d;
		// Turning IsDialog off restores none of these values; only the Can* flags are recomputed
		// below.
		if ((bool)e.NewValue)
		{
			// Apply dialog styling only to values still unset locally
			window.SetUnlessLocal(ResizeModeProperty, ResizeMode.NoResize);
			window.SetUnlessLocal(ShowInTaskbarProperty, false);
			// Only the default Manual location is replaced; CenterScreen or CenterOwner chosen by
			// the caller are kept.
			if (window.WindowStartupLocation == WindowStartupLocation.Manual)
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			window.SetUnlessLocal(TitleBarHeightProperty, 32.0);
			window.SetUnlessLocal(ShowIconProperty, false);
		}
		// Runs for both true and false so CanMinimize and CanMaximize reflect the new flag even
		// when ResizeMode itself did not change.
		window.OnResizeModeChanged();
	}

	private void SetUnlessLocal(DependencyProperty property, object value)
	{
		// ReadLocalValue returns UnsetValue only when nothing was set locally, including XAML
		// attributes; SetCurrentValue then changes the effective value without replacing styles or
		// bindings.
		if (ReadLocalValue(property) == DependencyProperty.UnsetValue)
			SetCurrentValue(property, value);
	}

	private void OnResizeModeChanged()
	{
		// A window in ResizeMode.CanMinimize can still minimize but not maximize; maximizing needs
		// one of the two resizable modes, and a dialog gets neither.
		bool sizable = ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
		SetValue(CanMaximizePropertyKey, sizable && !IsDialog);
		SetValue(CanMinimizePropertyKey, ResizeMode != ResizeMode.NoResize && !IsDialog);
		UpdateChrome();
	}

	private void UpdateChrome()
	{
		var chrome = WindowChrome.GetWindowChrome(this);
		// Returns early when no WindowChrome is attached to the window.
		if (chrome is null)
			return;
		bool sizable = ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
		chrome.CaptionHeight = TitleBarHeight;
		// A zero resize border stops edge-drag resizing in the NoResize and CanMinimize modes.
		chrome.ResizeBorderThickness = sizable ? new Thickness(6) : new Thickness(0);
		// -1 extends the glass frame over the whole window so the Mica backdrop shows through the
		// client area; otherwise a one-pixel bottom frame is kept.
		chrome.GlassFrameThickness = IsBackdropActive ? new Thickness(-1) : new Thickness(0, 0, 0, 1);
	}

	private void OnThemeChanged(object? sender, EventArgs e)
	{
		// Theme events can arrive before the handle exists, and the DWM call needs one.
		if (_hwnd == IntPtr.Zero)
			return;
		ThemeManager.SetDwmDarkMode(_hwnd, ThemeManager.IsDark);
		ApplyBackdrop();
	}

	private void ApplyBackdrop()
	{
		if (_hwnd == IntPtr.Zero)
			return;
		// Mica is optional: reset the backdrop when transparency effects are off so a
		// stale Mica backdrop does not linger
		bool active = UseMica && OsInfo.SupportsMica && OsInfo.TransparencyEnabled;
		int type = active ? NativeMethods.DwmsbtMainWindow : NativeMethods.DwmsbtNone;
		// The compound & does not short-circuit, so on Mica-capable systems the attribute is
		// written even when active is false, which sets the none type; IsBackdropActive ends true
		// only when Mica was wanted and the call returned 0.
		active &= OsInfo.SupportsMica && NativeMethods.DwmSetWindowAttribute(_hwnd, NativeMethods.DwmwaSystemBackdropType, ref type, sizeof(int)) == 0;
		SetValue(IsBackdropActivePropertyKey, active);
		UpdateChrome();
	}

	private void UpdateMaximizedState()
	{
		bool maximized = WindowState == WindowState.Maximized;
		var inset = new Thickness();
		if (maximized && _hwnd != IntPtr.Zero)
		{
			DpiScale dpi = VisualTreeHelper.GetDpi(this);
			// Example: at 150% scaling DpiScaleX is 1.5, so the metrics are queried for 144 DPI.
			uint dpiValue = (uint)Math.Round(96 * dpi.DpiScaleX);
			int cx = NativeMethods.GetSystemMetricsForDpi(NativeMethods.SmCxFrame, dpiValue) + NativeMethods.GetSystemMetricsForDpi(NativeMethods.SmCxPaddedBorder, dpiValue);
			int cy = NativeMethods.GetSystemMetricsForDpi(NativeMethods.SmCyFrame, dpiValue) + NativeMethods.GetSystemMetricsForDpi(NativeMethods.SmCxPaddedBorder, dpiValue);
			// Metrics come back in device pixels and are divided back to DIPs; if frame plus
			// padded border sum to 12 pixels at 1.5 scale, each side gets an 8 DIP inset, keeping
			// content inside the visible area of the maximized window.
			inset = new Thickness(cx / dpi.DpiScaleX, cy / dpi.DpiScaleY, cx / dpi.DpiScaleX, cy / dpi.DpiScaleY);
		}
		SetValue(MaximizedInsetPropertyKey, inset);
		SetValue(ShowWindowBorderPropertyKey, !OsInfo.IsWindows11 && !maximized);
	}

	/// <summary>
	/// Example: at 125% scaling (1.25) text uses Display mode, snapped to pixels; at 150% and above
	/// it switches to Ideal.
	/// </summary>
	private void UpdateTextFormatting(DpiScale dpi) => TextOptions.SetTextFormattingMode(this,
		dpi.DpiScaleX >= 1.5 ? TextFormattingMode.Ideal : TextFormattingMode.Display);

	/// <summary>
	/// A hidden or minimized window reports false to StripeClock; a visible normal or maximized
	/// window reports true.
	/// </summary>
	private void ReportPresentable() => StripeClock.SetHostPresentable(this, IsVisible && WindowState != WindowState.Minimized);

	private void OnShowSystemMenu(object sender, ExecutedRoutedEventArgs e)
	{
		// Command parameter is a caption-relative point (e.g. mouse location)
		var point = e.Parameter is Point dp ? dp : new Point(0, TitleBarHeight);
		Point screen = PointToScreen(point);
		DpiScale dpi = VisualTreeHelper.GetDpi(this);
		// PointToScreen yields device pixels, so the point is divided by the DPI scale before
		// being passed on.
		SystemCommands.ShowSystemMenu(this, new Point(screen.X / dpi.DpiScaleX, screen.Y / dpi.DpiScaleY));
	}

	private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		switch (msg)
		{
			case NativeMethods.WmNcHitTest:
				// Win11 DWM draws snap layouts only when the cursor is over an HTMAXBUTTON zone
				if (OsInfo.IsWindows11 && CanMaximize && _titleBar?.MaximizeButton is CaptionButton { IsVisible: true } max)
				{
					// Returning HTMAXBUTTON makes the OS handle this zone as the maximize button,
					// so WPF no longer gets mouse input there and the hot state must be set by
					// hand.
					if (IsOverMaximize(max, lParam))
					{
						max.IsNcHot = true;
						handled = true;
						return NativeMethods.HtMaxButton;
					}
					// Cursor is elsewhere: both states are cleared so a press dragged off the
					// button does not toggle on release.
					max.IsNcHot = false;
					max.IsNcPressed = false;
				}
				break;
			// wParam carries the hit-test code of the press, so these cases match only presses on
			// the zone reported as HTMAXBUTTON above.
			case NativeMethods.WmNcLButtonDown when wParam.ToInt32() == NativeMethods.HtMaxButton:
				if (_titleBar?.MaximizeButton is CaptionButton down)
				{
					down.IsNcPressed = true;
					handled = true;
					return 0;
				}
				break;
			case NativeMethods.WmNcLButtonUp when wParam.ToInt32() == NativeMethods.HtMaxButton:
				if (_titleBar?.MaximizeButton is CaptionButton up)
				{
					// Toggles the window state only when the press began on the button; a release
					// without IsNcPressed just clears state.
					bool click = up.IsNcPressed;
					up.IsNcPressed = false;
					handled = true;
					if (click)
						WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
					return 0;
				}
				break;
			case NativeMethods.WmNcMouseLeave:
				// Pointer left the non-client area: clear pressed and hot together
				if (_titleBar?.MaximizeButton is CaptionButton leave)
					leave.IsNcHot = leave.IsNcPressed = false;
				break;
			case NativeMethods.WmSettingChange:
				// lParam may be zero; a non-zero value points to a setting name string, and only
				// the color-set change triggers a refresh.
				if (lParam != 0 && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet")
					ThemeManager.OnSystemColorsChanged();
				break;
			case NativeMethods.WmDwmColorizationColorChanged:
				ThemeManager.OnSystemColorsChanged();
				break;
		}
		// Unmatched messages return 0 with handled left false, so default processing still runs.
		return 0;
	}

	private static bool IsOverMaximize(FrameworkElement button, nint lParam)
	{
		try
		{
			// lParam packs the screen cursor position into its low and high words.
			Point p = button.PointFromScreen(new Point(NativeMethods.LowWord(lParam), NativeMethods.HighWord(lParam)));
			// Half-open bounds: a point on the right or bottom edge counts as outside the button.
			return p.X >= 0 && p.Y >= 0 && p.X < button.ActualWidth && p.Y < button.ActualHeight;
		}
		catch (InvalidOperationException)
		{
			// PointFromScreen throws when the button is not connected to a presentation source;
			// that counts as not over it.
			return false;
		}
	}
}

/// <summary>
/// Caption button (min/max/restore/close). Native hit-test returns HT*BUTTON in
/// chrome space, so WPF never sees the pointer -- the visual state is driven by
/// the IsNcHot/IsNcPressed properties set by <see cref="PelbezoWindow"/>'s WndProc.
/// </summary>
public sealed class CaptionButton : Button
{
	public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(CaptionButtonKind), typeof(CaptionButton),
		new FrameworkPropertyMetadata(CaptionButtonKind.Minimize, (d, e) => d.SetValue(GlyphPropertyKey, GlyphFor((CaptionButtonKind)e.NewValue))));
	private static readonly DependencyPropertyKey GlyphPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Glyph), typeof(string), typeof(CaptionButton),
		new FrameworkPropertyMetadata(GlyphFor(CaptionButtonKind.Minimize)));
	public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;
	public static readonly DependencyProperty IsNcHotProperty = DependencyProperty.Register(nameof(IsNcHot), typeof(bool), typeof(CaptionButton), new FrameworkPropertyMetadata(false));
	public static readonly DependencyProperty IsNcPressedProperty = DependencyProperty.Register(nameof(IsNcPressed), typeof(bool), typeof(CaptionButton), new FrameworkPropertyMetadata(false));

	static CaptionButton()
	{
		// Caption buttons cannot take keyboard focus and are skipped by Tab, so clicking them
		// leaves focus in the window content.
		FocusableProperty.OverrideMetadata(typeof(CaptionButton), new FrameworkPropertyMetadata(false));
		IsTabStopProperty.OverrideMetadata(typeof(CaptionButton), new FrameworkPropertyMetadata(false));
	}

	public CaptionButton() => SetResourceReference(StyleProperty, typeof(CaptionButton));

	public CaptionButtonKind Kind
	{
		get => (CaptionButtonKind)GetValue(KindProperty);
		set => SetValue(KindProperty, value);
	}

	public string Glyph => (string)GetValue(GlyphProperty);

	/// <summary>Pointer is over this button per WM_NCHITTEST (HTMAXBUTTON).</summary>
	public bool IsNcHot
	{
		get => (bool)GetValue(IsNcHotProperty);
		set => SetValue(IsNcHotProperty, value);
	}

	/// <summary>Left button is down after WM_NCLBUTTONDOWN (HTMAXBUTTON).</summary>
	public bool IsNcPressed
	{
		get => (bool)GetValue(IsNcPressedProperty);
		set => SetValue(IsNcPressedProperty, value);
	}

	/// <summary>
	/// Any kind besides the first three, through the default branch, maps to the close glyph.
	/// </summary>
	public static string GlyphFor(CaptionButtonKind kind) => kind switch
	{
		CaptionButtonKind.Minimize => "\uE921",
		CaptionButtonKind.Maximize => "\uE922",
		CaptionButtonKind.Restore => "\uE923",
		_ => "\uE8BB", // Close
	};

	/// <summary>
	/// Exposes the button to UI Automation as a standard button.
	/// </summary>
	protected override AutomationPeer OnCreateAutomationPeer() => new ButtonAutomationPeer(this);
}
