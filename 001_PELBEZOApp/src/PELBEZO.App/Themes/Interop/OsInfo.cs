using Microsoft.Win32;

namespace Pelbezo.App.Themes.Interop;

/// <summary>What the running Windows offers the window chrome, read once per question.</summary>
internal static class OsInfo
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Windows 11 (build 22000) draws rounded corners and snap layouts itself.</summary>
    public static bool IsWindows11 { get; } = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    /// <summary>The system backdrop attribute Mica needs arrived with Windows 11 22H2 (build 22621).</summary>
    public static bool SupportsMica { get; } = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621);

    /// <summary>The user's "transparency effects" switch; read live, as it can change while the app runs.</summary>
    public static bool TransparencyEnabled => ReadPersonalize("EnableTransparency", 1) != 0;

    /// <summary>The user's "app mode" colour choice: 0 means dark.</summary>
    public static bool AppsUseLightTheme => ReadPersonalize("AppsUseLightTheme", 1) != 0;

    private static int ReadPersonalize(string name, int fallback)
    {
        if (!OperatingSystem.IsWindows())
            return fallback;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue(name) is int value ? value : fallback;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A locked-down profile keeps Windows' defaults: light, transparency on.
            return fallback;
        }
    }
}
