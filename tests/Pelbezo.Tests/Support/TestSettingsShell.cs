using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.Tests.Support;

/// <summary>
/// The settings windows' host for tests that have no window: questions get <see cref="Answer"/>, and what would
/// have been opened or shown is kept for the test to read.
/// </summary>
internal sealed class TestSettingsShell : ISettingsShell
{
    public bool Answer { get; set; } = true;

    public List<string> Opened { get; } = [];

    public List<string> Errors { get; } = [];

    public bool Confirm(string title, string message, string? primaryText = null, bool destructive = false) => Answer;

    public void ShowError(string title, string message) => Errors.Add(message);

    public string? PickFolder(string? initialFolder, string title) => null;

    public void OpenUrl(string url) => Opened.Add(url);

    public void OpenFolder(string path) => Opened.Add(path);

    public void CopyText(string text) { }
}
