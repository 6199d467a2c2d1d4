using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;
using Pelbezo.App.Views.Common;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// Everything the shell view model needs from its surroundings that it should not reach for itself
/// - dialogs, the shell and the operating system. The window implements it; a test implements it too.
/// </summary>
public interface IShellInteractions
{
    /// <summary>The window dialogs are owned by; <c>null</c> before the window is shown or after it closes.</summary>
    Window? Owner { get; }

    /// <summary>"New download" - the URL already filled in, nothing downloading. Returns what to save, or <c>null</c>.</summary>
    NewDownloadRequest? ShowAddUrl(string? prefillUrl);

    /// <summary>
    /// Adds (and, depending on the dialog's schedule options, starts) one download - reports a failure itself.
    /// Resolves once the download really exists in the library: the native download host needs that to answer
    /// "is this address already downloaded?" for a link selected in the browser.
    /// </summary>
    Task AddDownloadAsync(NewDownloadRequest request);

    /// <summary>Adds every request and reports how many were accepted - used by dropped links and paste.</summary>
    Task<int> AddDownloadsAsync(IReadOnlyList<NewDownloadRequest> requests, string? queueId, bool start);

    /// <summary>The download's progress window; brings forward the one already open for it.</summary>
    void ShowProgress(System.Guid downloadId);

    /// <summary>The download's properties dialog.</summary>
    void ShowProperties(System.Guid downloadId);

    /// <summary>Asks for a fresh address while keeping the saved file and its resume progress.</summary>
    void ShowRefreshAddress(System.Guid downloadId);

    /// <summary>The "Move or rename" dialog for one task.</summary>
    void ShowMoveRename(System.Guid downloadId);

    /// <summary><c>null</c> cancels; otherwise the new limit in bytes/second (<c>0</c> = unlimited).</summary>
    long? AskSpeedLimit(long currentBytesPerSecond);

    /// <summary>"Add batch" - link text given to the grabber with <c>UseBatchFilter</c> on.</summary>
    void ShowBatch(string initialText);

    /// <summary>The grabber for one request.</summary>
    void ShowGrabber(GrabberRequest request);

    /// <summary>One option page (<c>O.Page.*</c>) or the options window itself for <c>null</c>.</summary>
    void ShowOptions(string? page);

    /// <summary>The scheduler for one queue; an unknown id falls back to the first ordinary queue.</summary>
    void ShowScheduler(string? queueId);

    /// <summary>About dialog: names, version and links.</summary>
    void ShowAbout();

    /// <summary>Registration dialog for trial use, online activation or registration-code activation.</summary>
    void ShowRegistration();

    /// <summary>Plain-text list of the shortcuts and the gestures the mouse has here.</summary>
    void ShowShortcuts();

    /// <summary>Help on the browser extensions and their companion.</summary>
    void ShowExtensionHelp();

    /// <summary>"Check for updates" - manual, reports the outcome either way.</summary>
    Task CheckForUpdatesAsync();

    /// <summary>Shows a declarative themed message box and returns what the user chose.</summary>
    MessageResult ShowMessage(MessageDialogOptions options);

    /// <summary>Opens a file with its associated program.</summary>
    void OpenFile(string path);

    /// <summary>The "Open with" picker for a file.</summary>
    void OpenWith(string path);

    /// <summary>Selects a file inside Explorer.</summary>
    void ShowInFolder(string path);

    /// <summary>Opens an address in the browser.</summary>
    void OpenUrl(string url);

    /// <summary>Whether a file exists (false for an empty path).</summary>
    bool FileExists(string path);

    /// <summary>Whether a folder exists (false for an empty path).</summary>
    bool DirectoryExists(string path);

    /// <summary>Free bytes on the drive holding <paramref name="folder"/>; <c>null</c> when unknown.</summary>
    DriveSpace? GetFreeSpace(string folder);

    /// <summary>The clipboard's text, or ""; the shell never keeps a clipboard monitor.</summary>
    string GetClipboardText();

    /// <summary>Puts plain text on the clipboard; false when the clipboard cannot be used that way.</summary>
    bool SetClipboardText(string text);

    /// <summary>One file to read link lists from; <c>null</c> for Cancel.</summary>
    string? PickOpenTextFile();

    /// <summary>One file to write the exported list to; <c>null</c> for Cancel.</summary>
    string? PickSaveTextFile(string? suggestedName);

    /// <summary>Reads a whole text file off the UI thread. Throws when the file cannot be read.</summary>
    Task<string> ReadAllTextAsync(string path, CancellationToken ct);

    /// <summary>Writes lines to a text file off the UI thread. Throws when the file cannot be written.</summary>
    Task WriteAllLinesAsync(string path, IEnumerable<string> lines, CancellationToken ct);

    /// <summary>Whether browser import can run now (not while downloads are active - the scan would be stale).</summary>
    bool CanImportExternalDownloads { get; }

    /// <summary>Reads every supported browser's finished-download records once - manual, bounded, user-initiated.</summary>
    Task<ExternalDownloadImportResult> ImportExternalDownloadsAsync(CancellationToken ct);

    /// <summary>Toggles the floating drag-and-drop target on and off.</summary>
    void ToggleDropTarget();

    /// <summary>Quits the application (closing, not "stop and exit").</summary>
    void Exit();

    MessageResult ShowMessage(string title, string message,
        MessageKind kind,
        MessageButtons buttons, string? checkBoxText = null,
        bool checkBoxDefault = false, string? primaryText = null, string? secondaryText = null)
        => ShowMessage(new MessageDialogOptions
        {
            Title = title,
            Message = message,
            Kind = kind,
            Buttons = buttons,
            CheckBoxText = checkBoxText,
            CheckBoxDefault = checkBoxDefault,
            PrimaryText = primaryText,
            SecondaryText = secondaryText
        });
}
