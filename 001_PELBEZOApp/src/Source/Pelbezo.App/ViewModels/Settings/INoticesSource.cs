namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// Where the user suggestions the About dialog shows come from, as an interface so the
/// dialog's view model can be built and driven from a test.
/// </summary>
public interface INoticesSource
{
    /// <summary>The folder the notices are in, named on the tab for anyone who wants to add
    /// or change one.</summary>
    string FolderPath { get; }

    /// <summary>Every notice file, each with the lines it contributes.</summary>
    IReadOnlyList<NoticeFile> List();

    /// <summary>The contents of one notice file for display.</summary>
    string Read(NoticeFile file);
}
