/*
 * Holds the theme choice: follow the system, or force light or dark.
 */
namespace Pelbezo.App.Themes;

public enum ThemePreference { System, Light, Dark }
