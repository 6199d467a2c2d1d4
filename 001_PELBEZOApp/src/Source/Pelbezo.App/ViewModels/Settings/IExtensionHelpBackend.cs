namespace Pelbezo.App.ViewModels.Settings;

/// <summary>The boundary between <see cref="ExtensionHelpViewModel"/> and the main window.</summary>
public interface IExtensionHelpBackend
{
    ExtensionStatus Extension { get; }
    event Action? ExtensionChanged;

    string ExtensionFolder { get; }
    bool ExtensionFolderExists { get; }

    /// <summary>Registers the native-messaging host for the current user, so that the
    /// browsers can reach this program.</summary>
    void RegisterBrowserConnection();
}
