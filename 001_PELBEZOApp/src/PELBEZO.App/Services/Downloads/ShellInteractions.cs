/*
 * Forwards each request from the main window to the app's dialogs, download flow, update check and
 * shell services, resolving the owner window afresh at every call. Free space, clipboard writes,
 * the text-file pickers and the import from the browsers' download history are done here. The
 * import is refused while any download is active and runs off the UI thread.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Pelbezo.App.Localization;
using Pelbezo.App.Services.Integration;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Downloads;

/// <summary>
/// The main window's way out to the rest of the program: its dialogs through <see cref="Dialogs"/>, new downloads
/// through <see cref="DownloadFlow"/>, the file pickers, the clipboard and the shell. ShellHost builds it with the
/// main window (while there is one), the drop target's toggle, the exit sequence and the download list (which the
/// import from the browsers fills).
/// </summary>
public sealed class ShellInteractions(Func<Window?> owner, Action toggleDropTarget, Action exit, IDownloadManager downloads)
    : IShellInteractions
{
    /// <summary>
    /// Read through the delegate on each call, so a dialog gets whichever main window exists at
    /// that moment, or null when there is none.
    /// </summary>
    public Window? Owner => owner();

    public NewDownloadRequest? ShowAddUrl(string? prefillUrl) => Dialogs.ShowAddUrl(Owner, prefillUrl);

    public Task AddDownloadAsync(NewDownloadRequest request) => DownloadFlow.AddAsync(request, Owner!);

    public Task<int> AddDownloadsAsync(IReadOnlyList<NewDownloadRequest> requests, string? queueId, bool start) =>
        DownloadFlow.AddManyAsync(requests, Owner!, queueId, start);

    public void ShowProgress(Guid downloadId) => Dialogs.ShowProgress(downloadId);

    public void ShowProperties(Guid downloadId) => Dialogs.ShowProperties(Owner, downloadId);

    public void ShowRefreshAddress(Guid downloadId) => Dialogs.ShowRefreshAddress(Owner, downloadId);

    public void ShowMoveRename(Guid downloadId) => Dialogs.ShowMoveRename(Owner, downloadId);

    public long? AskSpeedLimit(long currentBytesPerSecond) => Dialogs.AskSpeedLimit(Owner, currentBytesPerSecond);

    public void ShowBatch(string initialText) => Dialogs.ShowBatch(Owner, initialText);

    public void ShowGrabber(GrabberRequest request) => Dialogs.ShowGrabber(request);

    public void ShowOptions(string? page) => Dialogs.ShowOptions(Owner, page);

    public void ShowScheduler(string? queueId) => Dialogs.ShowScheduler(Owner, queueId);

    public void ShowAbout() => Dialogs.ShowAbout(Owner);

    public void ShowRegistration() => Dialogs.ShowRegistration(Owner);

    public void ShowShortcuts() => Dialogs.ShowShortcuts(Owner);

    public void ShowExtensionHelp() => Dialogs.ShowExtensionHelp(Owner);

    public Task CheckForUpdatesAsync() => UpdateService.CheckNowAsync(Owner!, silent: false);

    public MessageResult ShowMessage(MessageDialogOptions options) => MessageDialog.Show(Owner, options);

    public void OpenFile(string path) => Dialogs.DownloadServices.OpenFile(path);

    public void OpenWith(string path) => Dialogs.DownloadServices.OpenWith(path);

    public void ShowInFolder(string path) => Dialogs.DownloadServices.ShowInFolder(path);

    public void OpenUrl(string url) => Dialogs.DownloadServices.OpenUrl(url);

    /// <summary>
    /// The path must not be null, since its Length is read first. An empty path answers false
    /// without asking the file system.
    /// </summary>
    public bool FileExists(string path) => path.Length > 0 && File.Exists(path);

    public bool DirectoryExists(string path) => path.Length > 0 && Directory.Exists(path);

    /// <summary>The drive's free bytes for the user (quotas count) and its name without the trailing separator.</summary>
    public DriveSpace? GetFreeSpace(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // A relative folder is first resolved against the current directory. For example,
            // "C:\Downloads\x" has the root "C:\", and the drive's Name "C:\" is trimmed to "C:"
            // for display.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready, such as an empty removable drive, gives null instead of
            // an exception from AvailableFreeSpace.
            return drive.IsReady ? new DriveSpace(drive.AvailableFreeSpace, drive.Name.TrimEnd('\\', '/')) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Warn("The free space of " + folder + " could not be read", ex);
            return null;
        }
    }

    /// <summary>
    /// An empty clipboard reads as an empty string, so callers never see null.
    /// </summary>
    public string GetClipboardText() => Dialogs.DownloadServices.GetClipboardText() ?? "";

    /// <summary>Another program may hold the clipboard for a moment: three tries, then false.</summary>
    public bool SetClipboardText(string text)
    {
        // The three attempts follow each other with no pause. Each ExternalException is logged at
        // debug level; any other exception reaches the caller.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (ExternalException ex)
            {
                Log.Debug("The clipboard is held by another program: " + ex.Message);
            }
        }
        return false;
    }

    public string? PickOpenTextFile()
    {
        // CheckFileExists makes the dialog refuse a name that does not exist. ShowDialog returns
        // true only when the user confirms, so Cancel or closing the dialog gives null.
        var dialog = new OpenFileDialog { Filter = Loc.Get("S.Main.TextFilesFilter"), CheckFileExists = true };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public string? PickSaveTextFile(string? suggestedName)
    {
        // With AddExtension and DefaultExt, a typed "links" is saved as "links.txt".
        // OverwritePrompt asks before an existing file is replaced.
        var dialog = new SaveFileDialog
        {
            Filter = Loc.Get("S.Main.TextFilesFilter"),
            FileName = suggestedName ?? "",
            DefaultExt = ".txt",
            AddExtension = true,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public Task<string> ReadAllTextAsync(string path, CancellationToken ct) => File.ReadAllTextAsync(path, ct);

    public Task WriteAllLinesAsync(string path, IEnumerable<string> lines, CancellationToken ct) =>
        File.WriteAllLinesAsync(path, lines, ct);

    /// <summary>A scan while downloads run would miss what they are about to finish.</summary>
    public bool CanImportExternalDownloads => downloads.ActiveCount == 0;

    /// <summary>
    /// Runs on a thread-pool thread so the scan never blocks the UI thread. A token already
    /// cancelled before it starts makes Task.Run return a cancelled task without scanning.
    /// </summary>
    public Task<ExternalDownloadImportResult> ImportExternalDownloadsAsync(CancellationToken ct) =>
        Task.Run(() => new BrowserDownloadHistory().Import(downloads, ct), ct);

    public void ToggleDropTarget() => toggleDropTarget();

    public void Exit() => exit();
}
