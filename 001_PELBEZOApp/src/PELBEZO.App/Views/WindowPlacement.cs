using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Pelbezo.App.Views;

/// <summary>
/// Where a window stands and which screen it is on, in WPF units, so a dialog opens over its
/// owner and stays inside that owner's screen on a multi-monitor or mixed-DPI desk.
/// </summary>
public static class WindowPlacement
{
    /// <summary>The window's area on the desktop; a minimized or maximized window gives its normal bounds.</summary>
    public static Rect BoundsOf(Window window) => window.WindowState == WindowState.Normal
        ? new Rect(window.Left, window.Top, window.ActualWidth > 0 ? window.ActualWidth : SafeSize(window.Width),
                   window.ActualHeight > 0 ? window.ActualHeight : SafeSize(window.Height))
        : window.RestoreBounds.IsEmpty ? WorkAreaOf(window) ?? SystemParameters.WorkArea : window.RestoreBounds;

    /// <summary>The work area (screen minus taskbar) of the screen the window is on; null before it has a handle.</summary>
    public static Rect? WorkAreaOf(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || PresentationSource.FromVisual(window)?.CompositionTarget is not { } target)
            return null;
        var pixels = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        Matrix toUnits = target.TransformFromDevice;
        return new Rect(toUnits.Transform(new Point(pixels.Left, pixels.Top)), toUnits.Transform(new Point(pixels.Right, pixels.Bottom)));
    }

    /// <summary>The top-left corner that centres <paramref name="size"/> over <paramref name="area"/>,
    /// moved as little as needed to keep it inside <paramref name="work"/>.</summary>
    public static Point CenterOver(Rect area, Size size, Rect work)
    {
        double left = area.Left + (area.Width - size.Width) / 2;
        double top = area.Top + (area.Height - size.Height) / 2;
        left = Math.Max(work.Left, Math.Min(left, work.Right - size.Width));
        top = Math.Max(work.Top, Math.Min(top, work.Bottom - size.Height));
        return new Point(left, top);
    }

    private static double SafeSize(double value) => double.IsNaN(value) ? 0 : value;
}

/// <summary>Keeps a dialog no larger than the screen it opens on.</summary>
public static class WorkArea
{
    /// <summary>Shrinks <paramref name="window"/>'s set size (and its limits) to the work area of
    /// <paramref name="parent"/>'s screen, or of the main screen without a parent.</summary>
    public static void Fit(Window window, Window? parent)
    {
        Rect work = (parent is null ? null : WindowPlacement.WorkAreaOf(parent)) ?? SystemParameters.WorkArea;
        window.MaxWidth = Math.Min(window.MaxWidth, work.Width);
        window.MaxHeight = Math.Min(window.MaxHeight, work.Height);
        if (!double.IsNaN(window.Width) && window.Width > work.Width) window.Width = work.Width;
        if (!double.IsNaN(window.Height) && window.Height > work.Height) window.Height = work.Height;
    }
}
