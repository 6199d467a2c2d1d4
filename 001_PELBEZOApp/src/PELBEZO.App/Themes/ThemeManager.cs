using System.Windows;
using Pelbezo.App.Themes.Interop;

namespace Pelbezo.App.Themes;

/// <summary>
/// Light or dark, by the user's setting or by Windows' app colour mode. The brushes live in Themes/Light.xaml
/// and Themes/Dark.xaml; switching swaps that one dictionary in the application's merged dictionaries, and every
/// <c>DynamicResource</c> follows. The theme-independent styles, fonts and the icon set are merged once beside it.
/// </summary>
public static class ThemeManager
{
    private const string Base = "pack://application:,,,/PELBEZO;component/Themes/";
    private static readonly Uri LightUri = new(Base + "Light.xaml", UriKind.Absolute);
    private static readonly Uri DarkUri = new(Base + "Dark.xaml", UriKind.Absolute);

    /// <summary>Merged once, whatever the theme: fonts and sizes, the styles, the type-keyed control templates, the icons.</summary>
    private static readonly Uri[] Shared =
    [
        new(Base + "Styles.xaml", UriKind.Absolute),
        new(Base + "Controls.xaml", UriKind.Absolute),
        new(Base + "Icons.xaml", UriKind.Absolute),
    ];

    private static bool _watchSystem;
    private static bool _applied;

    /// <summary>Raised after the light/dark dictionary was swapped.</summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>The user's choice: a fixed theme, or Windows' app mode.</summary>
    public static ThemePreference Mode { get; private set; } = ThemePreference.System;

    /// <summary>Whether the dark dictionary is the one in use.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Merges the theme into the application's resources and applies <paramref name="mode"/>. With
    /// <paramref name="watchSystem"/> off a change of Windows' colour mode is ignored (the snapshot tool pins its
    /// theme); on, a <see cref="ThemePreference.System"/> theme follows it.
    /// </summary>
    public static void Initialize(ThemePreference mode, bool watchSystem = true)
    {
        _watchSystem = watchSystem;
        if (Application.Current is { } app)
        {
            var merged = app.Resources.MergedDictionaries;
            foreach (var uri in Shared)
                if (!merged.Any(d => d.Source == uri))
                    merged.Add(new ResourceDictionary { Source = uri });
        }
        _applied = false;
        SetMode(mode);
    }

    /// <summary>Applies a new choice; a change of the resulting light/dark raises <see cref="ThemeChanged"/>.</summary>
    public static void SetMode(ThemePreference mode)
    {
        Mode = mode;
        Apply();
    }

    /// <summary>The setting's stored value ("light", "dark", anything else meaning "system") as a choice.</summary>
    public static ThemePreference ParseMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "light" => ThemePreference.Light,
        "dark" => ThemePreference.Dark,
        _ => ThemePreference.System,
    };

    /// <summary>The value <see cref="ParseMode"/> reads back: "system", "light" or "dark".</summary>
    public static string ToSettingValue(ThemePreference mode) => mode switch
    {
        ThemePreference.Light => "light",
        ThemePreference.Dark => "dark",
        _ => "system",
    };

    /// <summary>Windows' colours changed (WM_SETTINGCHANGE "ImmersiveColorSet", as a window sees it).</summary>
    public static void OnSystemColorsChanged()
    {
        if (_watchSystem && Mode == ThemePreference.System)
            Apply();
    }

    /// <summary>Asks DWM for a dark (or light) title bar and frame on <paramref name="hwnd"/>.</summary>
    public static void SetDwmDarkMode(nint hwnd, bool dark)
    {
        if (hwnd == 0 || !OperatingSystem.IsWindows())
            return;
        var value = dark ? 1 : 0;
        // Windows 10 before 20H1 knew the attribute under the number one below.
        if (NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DwmwaUseImmersiveDarkMode, ref value, sizeof(int)) != 0)
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DwmwaUseImmersiveDarkMode - 1, ref value, sizeof(int));
    }

    private static void Apply()
    {
        var dark = Mode switch
        {
            ThemePreference.Dark => true,
            ThemePreference.Light => false,
            _ => !OsInfo.AppsUseLightTheme,
        };
        if (_applied && dark == IsDark)
            return;
        IsDark = dark;
        _applied = true;
        if (Application.Current is { } app)
        {
            var merged = app.Resources.MergedDictionaries;
            var fresh = new ResourceDictionary { Source = dark ? DarkUri : LightUri };
            var at = -1;
            for (var i = merged.Count - 1; i >= 0; i--)
                if (merged[i].Source == LightUri || merged[i].Source == DarkUri)
                {
                    merged.RemoveAt(i);
                    at = i;
                }
            // The brushes go where the old ones were, or first, ahead of the styles that read them.
            merged.Insert(at < 0 ? 0 : Math.Min(at, merged.Count), fresh);
        }
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }
}
