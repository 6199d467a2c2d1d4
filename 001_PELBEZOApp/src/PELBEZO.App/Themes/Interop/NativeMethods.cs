using System.Runtime.InteropServices;

namespace Pelbezo.App.Themes.Interop;

/// <summary>The Win32 and DWM calls the window chrome makes: dark title bars, Mica, rounded corners, frame metrics.</summary>
internal static class NativeMethods
{
    public const int DwmwaUseImmersiveDarkMode = 20;
    public const int DwmwaWindowCornerPreference = 33;
    public const int DwmwaSystemBackdropType = 38;

    /// <summary>DWMSBT_NONE: no system backdrop.</summary>
    public const int DwmsbtNone = 1;

    /// <summary>DWMSBT_MAINWINDOW: Mica.</summary>
    public const int DwmsbtMainWindow = 2;

    public const int SmCxFrame = 32;
    public const int SmCyFrame = 33;
    public const int SmCxPaddedBorder = 92;

    public const int WmSettingChange = 0x001A;
    public const int WmNcHitTest = 0x0084;
    public const int WmNcLButtonDown = 0x00A1;
    public const int WmNcLButtonUp = 0x00A2;
    public const int WmNcMouseLeave = 0x02A2;
    public const int WM_DPICHANGED = 0x02E0;
    public const int WmDwmColorizationColorChanged = 0x0320;

    /// <summary>HTMAXBUTTON: the hit-test code that makes Windows 11 offer snap layouts.</summary>
    public const int HtMaxButton = 9;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SendMessage(nint hwnd, int msg, nint wParam, ref RECT lParam);

    /// <summary>The signed x coordinate packed in a mouse message's lParam.</summary>
    public static int LowWord(nint value) => unchecked((short)(long)value);

    /// <summary>The signed y coordinate packed in a mouse message's lParam.</summary>
    public static int HighWord(nint value) => unchecked((short)((long)value >> 16));
}
