namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The system actions and dialogs the settings pages use, as an interface so a page view
/// model can be built by a test with nothing behind this but recordings.
/// </summary>
public interface ISettingsShell
{
    /// <summary>
    /// Asks a yes-or-no question. <paramref name="primaryText"/> replaces the <b>Yes</b>
    /// label when a specific action reads better than a generic one.
    /// </summary>
    bool Confirm(string title, string message, string? primaryText = null, bool destructive = false);

    void ShowError(string title, string message);

    /// <summary>The chosen folder, or null when the user cancels.</summary>
    string? PickFolder(string? initialFolder, string title);

    void OpenUrl(string url);
    void OpenFolder(string path);
    void CopyText(string text);
}
