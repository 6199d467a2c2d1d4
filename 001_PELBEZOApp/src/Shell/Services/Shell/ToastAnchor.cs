using System.Windows;
using System.Windows.Interop;

namespace Pelbezo.App.Services.Shell;

/// <summary>Where the stack sits and which way it grows. Derived from the taskbar; the primary work area
/// is the fallback when the taskbar cannot be read.</summary>
/// <param name="Area">The rectangle within which toasts are tiled.</param>
/// <param name="AtLeft">True to sit at the left edge of <paramref name="Area"/> (RTL or a left taskbar).</param>
/// <param name="AtTop">True to sit at the top edge and tile downwards (top taskbar).</param>
public readonly record struct ToastAnchor(Rect Area, bool AtLeft, bool AtTop)
{
    public static ToastAnchor For(TaskbarPlacement? taskbar, Rect primaryWorkArea, bool windowsRightToLeft)
    {
        if (taskbar is not { } bar || bar.WorkArea.IsEmpty || bar.WorkArea.Width <= 0)
            return new ToastAnchor(primaryWorkArea, windowsRightToLeft, false);
        return bar.Edge switch
        {
            TaskbarEdge.Left => new ToastAnchor(bar.WorkArea, true, false),
            TaskbarEdge.Right => new ToastAnchor(bar.WorkArea, false, false),
            TaskbarEdge.Top => new ToastAnchor(bar.WorkArea, bar.IsRightToLeft, true),
            _ => new ToastAnchor(bar.WorkArea, bar.IsRightToLeft, false),
        };
    }

    /// <summary>Reads the live taskbar, falling back to <see cref="SystemParameters.WorkArea"/>, the
    /// primary monitor's work area.</summary>
    public static ToastAnchor Current()
        => For(ShellNative.QueryTaskbar(), SystemParameters.WorkArea, System.Globalization.CultureInfo.InstalledUICulture.TextInfo.IsRightToLeft);
}
