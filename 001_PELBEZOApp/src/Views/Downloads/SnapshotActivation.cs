using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Pelbezo.App.Views.Downloads.Design;

/// <summary>
/// Keeps a window's title bar in its active state so the harness can capture it.
///
/// A hook swallows the deactivating messages (<c>WM_ACTIVATE</c> with <c>WA_INACTIVE</c> and
/// <c>WM_KILLFOCUS</c>), and once the window has loaded without being active it is sent an
/// activation and a focus message.
/// </summary>
internal static class SnapshotActivation
{
    public static T Pin<T>(T window) where T : Window
    {
        // The hook goes in as soon as the window has a handle, before its first paint.
        window.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(KeepActive);

        window.Loaded += (_, _) => window.Dispatcher.BeginInvoke(() => {
            // An inactive window is told it is active and has the focus; an active one is left as it is.
            if (window.IsActive || PresentationSource.FromVisual(window) is not HwndSource source) {
                return;
            }
            SendMessage(source.Handle, WM_ACTIVATE, new IntPtr(WA_ACTIVE), IntPtr.Zero);
            SendMessage(source.Handle, WM_SETFOCUS, IntPtr.Zero, IntPtr.Zero);
        }, DispatcherPriority.Loaded);
        return window;
    }

    private static IntPtr KeepActive(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Deactivation and focus loss are marked handled so the window keeps its active look.
        if (msg == WM_ACTIVATE && (wParam.ToInt64() & 0xFFFFL) == 0L || msg == WM_KILLFOCUS)
        {
            handled = true;
        }
        return IntPtr.Zero;
    }

    private const int WM_ACTIVATE = 0x0006;
    private const int WM_SETFOCUS = 0x0007;
    private const int WM_KILLFOCUS = 0x0008;
    private const int WA_ACTIVE = 1;

    // SendMessage rather than PostMessage: the messages are delivered synchronously to the
    // window procedure.
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
