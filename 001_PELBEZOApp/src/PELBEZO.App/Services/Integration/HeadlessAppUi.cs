using System.Text.Json;
using System.Windows;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The app's UI under PELBEZO_HEADLESS: no window at all. Each request the app makes of its UI is
/// appended to a file as one JSON line (what was asked, and the answer given), and answered with
/// what is safe without anyone to ask: no to a question, cancel to a confirmation, no power
/// action. The file is what an automated run reads to see what the app would have shown.
/// </summary>
internal sealed class HeadlessAppUi : IAppUi
{
    private readonly string _path;
    private readonly object _gate = new();

    /// <param name="path">The JSON-lines file; its folder is created when missing.</param>
    public HeadlessAppUi(string path)
    {
        _path = path;
    }

    public bool IsHeadless => true;

    public Window? MainWindow => null;

    public void PrepareShell() => Record("PrepareShell");

    public void StartShell(CoreServices core, bool startHidden) => Record("StartShell", ("startHidden", startHidden));

    public void ShutdownShell() => Record("ShutdownShell");

    public void ShowMainWindow() => Record("ShowMainWindow");

    public void ShowRegistration(Window? owner = null) => Record("ShowRegistration");

    public void ShowMediaPicker(MediaPickerRequest request) => Record("ShowMediaPicker", ("url", request.PageUrl));

    /// <summary>Nobody can confirm where to save a download: the confirmation is cancelled and nothing is added.</summary>
    public Task<FileInfoResult> ShowFileInfoAsync(Window? owner, NewDownloadRequest request)
    {
        Record("ShowFileInfo", ("url", request.Url), ("answer", nameof(FileInfoAction.Cancel)));
        return Task.FromResult(new FileInfoResult(FileInfoAction.Cancel, request, false));
    }

    public void ShowProgress(Guid downloadId) => Record("ShowProgress", ("id", downloadId));

    public void ShowComplete(Guid downloadId) => Record("ShowComplete", ("id", downloadId));

    public void ShowGrabber(GrabberRequest request) =>
        Record("ShowGrabber", ("url", request.PageUrl), ("links", request.Links?.Count ?? 0));

    public bool AskClipboardUrl(string url)
    {
        Record("AskClipboardUrl", ("url", url), ("answer", false));
        return false;
    }

    public void ShowToastCompleted(Guid downloadId) => Record("ShowToastCompleted", ("id", downloadId));

    public void ShowToastFailed(Guid downloadId) => Record("ShowToastFailed", ("id", downloadId));

    /// <summary>No completion window is ever shown.</summary>
    public bool ShowsCompleteDialog(DownloadItem item) => false;

    public void SuppressCompleteDialog(Guid downloadId) => Record("SuppressCompleteDialog", ("id", downloadId));

    /// <summary>OK when OK is the only button, otherwise the answer that changes nothing: Cancel, or No.</summary>
    public MessageResult ShowMessage(Window? owner, string title, string message, MessageKind kind,
        MessageButtons buttons = MessageButtons.Ok, string? yesButton = null, string? noButton = null,
        string? checkBoxText = null)
    {
        var choice = buttons switch
        {
            MessageButtons.Ok => MessageChoice.Ok,
            MessageButtons.YesNo => MessageChoice.No,
            _ => MessageChoice.Cancel,
        };
        Record("ShowMessage", ("title", title), ("message", message), ("kind", kind.ToString()),
            ("buttons", buttons.ToString()), ("answer", choice.ToString()));
        return new MessageResult(choice, false);
    }

    /// <summary>A power action never runs without someone to see its countdown.</summary>
    public Task<bool> ConfirmPowerActionAsync(CompletionAction action, string? queueName, TimeSpan countdown)
    {
        Record("ConfirmPowerAction", ("action", action.ToString()), ("queue", queueName), ("answer", false));
        return Task.FromResult(false);
    }

    public void PlayCompletionSound() => Record("PlayCompletionSound");

    private void Record(string request, params (string Name, object? Value)[] fields)
    {
        var line = new Dictionary<string, object?> { ["at"] = DateTime.UtcNow, ["request"] = request };
        foreach (var (name, value) in fields)
            line[name] = value;
        var json = JsonSerializer.Serialize(line) + Environment.NewLine;
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                File.AppendAllText(_path, json);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Headless UI: '{request}' could not be recorded in {_path}", ex);
        }
    }
}
