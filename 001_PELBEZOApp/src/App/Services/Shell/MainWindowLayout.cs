using System.Windows;
using Pelbezo.App.Views;

using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;
using Rect = System.Windows.Rect;

namespace Pelbezo.App.Services.Shell;

/// <summary>The main window layout policy: default size, centered first placement, and a saved position that is
/// always kept on a screen.</summary>
public static class MainWindowLayout
{
    public const double DefaultWidth = 1180, DefaultHeight = 720;

    /// <summary>Whether the settings hold real geometry. A window that was never saved is still NaN all over.</summary>
    public static bool HasSavedBounds(WindowSettings settings)
        => double.IsFinite(settings.Left) && double.IsFinite(settings.Top)
            && settings.Width > 0 && settings.Height > 0;

    /// <summary>Applies the saved geometry before the window is ever shown. With nothing saved it gets a default size
    /// and centers on its screen; with geometry saved it is placed there, fitted to a screen.</summary>
    public static void Restore(MainWindow window, WindowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(settings);

        if (!HasSavedBounds(settings))
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Width = DefaultWidth;
            window.Height = DefaultHeight;
            return;
        }

        window.RestoreLayout(settings);

        // Width and height are enforced through the window's own MinWidth/MinHeight — a value clamped here against a
        // second copy of them would go stale the moment those minimums change. A window narrower than its own
        // chrome (title bar + list + resize grip) would have no bar left to drag it back by.
        var bounds = FitToScreen(new Rect(settings.Left, settings.Top, settings.Width, settings.Height),
            MonitorWorkAreas(), window.MinWidth, window.MinHeight);
        // Manual makes WPF honour Left and Top instead of a startup location.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;
#pragma warning disable WPF0020 // a window that was maximized is restored straight into being maximized
        // Set after the bounds, so the window leaves the maximized state at the saved size.
        if (settings.Maximized) { window.WindowState = WindowState.Maximized; }
#pragma warning restore WPF0020
    }

    /// <summary>Saves the window layout from what is on screen, not from the window's bare fields.
    /// <see cref="Window.RestoreBounds"/> is WPF's own copy of the rectangle the window was restored to; when it is
    /// not usable, the window's position and its actual (or set) size are saved instead.</summary>
    public static void Save(MainWindow window, WindowSettings settings)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(settings);

        window.SaveLayout(settings);

        var bounds = window.RestoreBounds;
        if (bounds.IsEmpty || !double.IsFinite(bounds.Width) || bounds.Width <= 0)
        {
            bounds = new Rect(window.Left, window.Top,
                window.ActualWidth > 0 ? window.ActualWidth : window.Width,
                window.ActualHeight > 0 ? window.ActualHeight : window.Height);
        }

        // When no bounds are usable, the previously saved geometry is kept. Maximized is still
        // written.
        if (double.IsFinite(bounds.Left) && double.IsFinite(bounds.Top) && bounds.Width > 0 && bounds.Height > 0)
        {
            settings.Left = Math.Round(bounds.Left);
            settings.Top = Math.Round(bounds.Top);
            settings.Width = Math.Round(bounds.Width);
            settings.Height = Math.Round(bounds.Height);
        }

        // Maximized is read from the window's own state.
        settings.Maximized = window.WindowState == WindowState.Maximized;
    }

    /// <summary>The saved bounds, kept on a screen: the work area they overlap most wins, the size is clamped to
    /// what that area can hold, and a window whose title bar would not open on a work area is centered over that
    /// screen, or over the first one when it overlaps none.</summary>
    /// <remarks>Only the title bar is required, not the whole window: it has to overlap a work area by at least
    /// 120 by 16 units so it can still be taken hold of with the mouse.</remarks>
    public static Rect FitToScreen(Rect saved, IReadOnlyList<Rect> workAreas, double minWidth, double minHeight)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        var areas = workAreas.Where(a => !a.IsEmpty && a.Width > 0 && a.Height > 0).ToArray();
        // With no usable work area, the saved bounds come back unchanged and unclamped.
        if (areas.Length == 0) { return saved; }

        Rect? target = null;
        double overlap = 0;
        foreach (var area in areas)
        {
            var common = Rect.Intersect(saved, area);
            var commonArea = common.IsEmpty ? 0 : common.Width * common.Height;
            // The strict comparison lets ties keep the earlier area, which is the primary one.
            // With no overlap at all, target stays null.
            if (commonArea > overlap) { overlap = commonArea; target = area; }
        }
        var screen = target ?? areas[0];

        // The upper bound is never below minWidth, so the window's own minimum wins over a smaller
        // screen. Example: saved 3000 wide, screen 1920, MinWidth 600 gives 1920.
        var width = Math.Clamp(saved.Width, Math.Max(1, minWidth), Math.Max(minWidth, screen.Width));
        var height = Math.Clamp(saved.Height, Math.Max(1, minHeight), Math.Max(minHeight, screen.Height));
        var placed = new Rect(saved.Left, saved.Top, width, height);

        // The title bar's draggable band: inset from both sides, one row tall.
        var titleBar = new Rect(placed.Left + 40, placed.Top, Math.Max(1, placed.Width - 80), 32);

        // A window overlapping no work area, or whose title bar is not reachable on any of them, is centered over
        // the chosen screen; otherwise it stays where it is.
        if (target is null || !areas.Any(a =>
            { var c = Rect.Intersect(titleBar, a); return !c.IsEmpty && c.Width >= 120 && c.Height >= 16; }))
        {
            // Max(0, …) pins the left or top edge to the screen when the window is larger than the
            // screen. Example: a 1180×720 window on a 1920×1040 area at 0,0 lands at 370,160.
            placed.X = screen.Left + Math.Max(0, (screen.Width - width) / 2);
            placed.Y = screen.Top + Math.Max(0, (screen.Height - height) / 2);
        }
        return placed;
    }

    /// <summary>Each screen's work area (the taskbar excluded) in device-independent units, the primary screen
    /// first — the same scale the window saved its size in.</summary>
    public static IReadOnlyList<Rect> MonitorWorkAreas()
    {
        try
        {
            // Device pixels divided by DPI/96 give device-independent units. At 144 DPI the scale
            // is 1.5, so 2560 px becomes about 1706.7 units.
            var scale = Math.Max(1u, ShellNative.GetDpiForSystem()) / 96.0;
            var areas = ShellNative.MonitorWorkAreas()
                .OrderByDescending(m => m.primary)
                .Select(m => new Rect(m.area.X / scale, m.area.Y / scale, m.area.Width / scale, m.area.Height / scale))
                .ToList();
            if (areas.Count > 0) { return areas; }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or EntryPointNotFoundException)
        {
            // Listing the monitors failed; the primary screen's work area serves instead.
            Log.Warn("The monitors could not be listed", ex);
        }
        return [SystemParameters.WorkArea];
    }
}
