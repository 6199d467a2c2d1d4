/*
 * Forwards each UI request to the windowed shell, the dialogs or the message box, and returns
 * their answers unchanged. ShowRegistration and ShowMessage go through OnUi, which waits until the
 * UI thread has run them. ConfirmPowerActionAsync queues its window on the dispatcher without
 * blocking. The other members call straight through on the caller's thread.
 */
using System.Windows;
using Pelbezo.App.Localization;
using Pelbezo.App.Services.Integration.Ui;
using Pelbezo.App.Services.Shell;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The app's UI with windows: the shell through ShellHost, the dialogs through Dialogs, messages
/// through MessageDialog. Calls from another thread are carried to the UI thread.
/// </summary>
internal sealed class ShellAppUi : IAppUi
{
    public bool IsHeadless => false;

    public Window? MainWindow => AppHost.MainWindow;

    public void PrepareShell() => ShellHost.PrepareWindow();

    public void StartShell(CoreServices core, bool startHidden) => ShellHost.Start(core, startHidden);

    public void ShutdownShell() => ShellHost.Shutdown();

    public void ShowMainWindow() => ShellHost.ShowMainWindow();

    /// <summary>
    /// With no owner given, the dialog is owned by the main window, which can itself be null.
    /// </summary>
    public void ShowRegistration(Window? owner = null) => OnUi(() => Dialogs.ShowRegistration(owner ?? MainWindow));

    public void ShowMediaPicker(MediaPickerRequest request) => Dialogs.ShowMediaPicker(request);

    public Task<FileInfoResult> ShowFileInfoAsync(Window? owner, NewDownloadRequest request) =>
        Dialogs.ShowFileInfoAsync(owner, request);

    public void ShowProgress(Guid downloadId) => Dialogs.ShowProgress(downloadId);

    public void ShowComplete(Guid downloadId) => Dialogs.ShowComplete(downloadId);

    public void ShowGrabber(GrabberRequest request) => Dialogs.ShowGrabber(request);

    public bool AskClipboardUrl(string url) => Dialogs.AskClipboardUrl(url);

    public void ShowToastCompleted(Guid downloadId) => ShellHost.ShowToastCompleted(downloadId);

    public void ShowToastFailed(Guid downloadId) => ShellHost.ShowToastFailed(downloadId);

    public bool ShowsCompleteDialog(DownloadItem item) => Dialogs.WillShowCompleteDialog(item);

    public void SuppressCompleteDialog(Guid downloadId) => Dialogs.SuppressCompleteDialog(downloadId);

    public MessageResult ShowMessage(Window? owner, string title, string message, MessageKind kind,
        MessageButtons buttons = MessageButtons.Ok, string? yesButton = null, string? noButton = null,
        string? checkBoxText = null)
    {
        // The default value is only a placeholder: OnUi is synchronous on both its paths, so the
        // lambda has assigned the dialog's answer before the return reads it.
        MessageResult result = default;
        OnUi(() => result = MessageDialog.Show(owner ?? MainWindow, title, message, kind, buttons,
            checkBoxText, false, yesButton, noButton));
        return result;
    }

    public Task<bool> ConfirmPowerActionAsync(CompletionAction action, string? queueName, TimeSpan countdown)
    {
        // InvokeAsync yields a task of a task. Unwrap makes the caller await the user's answer to
        // the countdown, not just its scheduling. A null queue name is shown as the main queue's
        // localized name.
        return AppHost.UiDispatcher.InvokeAsync(() => PowerCountdownWindow.ShowAsync(MainWindow, action,
            queueName ?? Loc.Get("S.Queue.Main"), countdown)).Task.Unwrap();
    }

    public void PlayCompletionSound() => ShellHost.PlayCompletionSound();

    private static void OnUi(Action action)
    {
        var dispatcher = AppHost.UiDispatcher;
        // On the UI thread the action runs inline. From any other thread, Invoke blocks the caller
        // until the UI thread has run it.
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }
}
