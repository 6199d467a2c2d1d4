namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// Where the main window sends the user for the settings it cannot hold itself.
/// </summary>
public static class OptionsPages
{
    public const string SpeedLimiter = "speedlimiter";
}
