using System;
using System.Threading.Tasks;
using System.Windows;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Everything a core service needs to know from the shell about itself.
/// </summary>
internal interface IAppUi
{
    /// <summary>True when there is no UI to show.</summary>
    bool IsHeadless { get; }

    /// <summary>Current main window, or null.</summary>
    Window? MainWindow { get; }

    /// <summary>Constructs the shell visual tree.</summary>
    void PrepareShell();

    /// <summary>Starts the shell.</summary>
    void StartShell(CoreServices core, bool startHidden);

    /// <summary>Releases whatever <see cref="StartShell"/> brought up.</summary>
    void ShutdownShell();

    /// <summary>Brings the main window forward.</summary>
    void ShowMainWindow();

    /// <summary>Shows the registration dialog, over the main window when no owner is given.</summary>
    void ShowRegistration(Window? owner = null);

    /// <summary>Shows the media picker.</summary>
    void ShowMediaPicker(MediaPickerRequest request);

    /// <summary>Shows the file information dialog.</summary>
    Task<FileInfoResult> ShowFileInfoAsync(Window? owner, Pelbezo.Core.Models.NewDownloadRequest request);

    /// <summary>Shows the download's progress window and brings it forward.</summary>
    void ShowProgress(Guid downloadId);

    /// <summary>Shows the download's completion window and brings it forward.</summary>
    void ShowComplete(Guid downloadId);

    /// <summary>Opens a grabber project.</summary>
    void ShowGrabber(GrabberRequest request);

    /// <summary>Asks about a URL found in the clipboard; true when the operator answered yes.</summary>
    bool AskClipboardUrl(string url);

    /// <summary>Shows the toast for a completed download.</summary>
    void ShowToastCompleted(Guid downloadId);

    /// <summary>Shows the toast for a failed download.</summary>
    void ShowToastFailed(Guid downloadId);

    /// <summary>Whether a completion window is currently shown for this download.</summary>
    bool ShowsCompleteDialog(Pelbezo.Core.Models.DownloadItem item);

    /// <summary>Tells the shell not to pop up the completion window for this download.</summary>
    void SuppressCompleteDialog(Guid downloadId);

    /// <summary>Shows an application message dialog and returns which button was pressed.</summary>
    MessageResult ShowMessage(Window? owner,
        string title, string message, MessageKind kind, MessageButtons buttons = MessageButtons.Ok,
        string? yesButton = null, string? noButton = null, string? checkBoxText = null);

    /// <summary>Asks whether a power action may run after its countdown.</summary>
    Task<bool> ConfirmPowerActionAsync(Pelbezo.Core.Models.CompletionAction action, string? queueName, TimeSpan countdown);

    /// <summary>Plays the sound selected for download completion.</summary>
    void PlayCompletionSound();
}
