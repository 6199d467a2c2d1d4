using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Routes a completed download to the in-app dialog or a toast and optional
/// completion sound. With the dialog shown, the sound goes
/// with it; otherwise a toast is shown, or, with toasts off, the sound plays.
/// Nothing here blocks the engine's event path; announcements are handed to
/// the dispatcher.
/// </summary>
internal sealed class NotificationRouter : IDisposable
{
    private readonly IDownloadManager _downloads;
    private readonly SettingsService _settings;
    private readonly IAppUi _ui;
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<Task> _exit;

    private int _pendingQuitRegistrations;
    private bool _quitDownloadCompleted;
    private bool _exitRequested;

    /// <summary>Optional retry for a failed download: when it returns true,
    /// the failure was taken over and is not announced.</summary>
    private readonly Func<DownloadItem, Task<bool>>? _retry;
    private readonly object _gate = new();
    private readonly HashSet<Guid> _quitWhenDone = [];

    public NotificationRouter(IDownloadManager downloads, SettingsService settings, IAppUi ui, IUiDispatcher dispatcher,
        Func<Task> exit, Func<DownloadItem, Task<bool>>? retry = null)
    {
        _downloads = downloads;
        _settings = settings;
        _ui = ui;
        _dispatcher = dispatcher;
        _exit = exit;
        _retry = retry;
        _downloads.ItemCompleted += OnCompleted;
        _downloads.ItemFailed += OnFailed;
        _downloads.ItemRemoved += OnRemoved;
    }

    /// <summary>Announces how many /q registrations are on their way; the app
    /// exits only after each has called FinishQuitWhenDoneRegistration.</summary>
    public void BeginQuitWhenDoneBatch(int registrations)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(registrations);
        lock (_gate) _pendingQuitRegistrations += registrations;
    }

    public void FinishQuitWhenDoneRegistration()
    {
        bool exit;
        lock (_gate)
        {
            if (_pendingQuitRegistrations > 0) _pendingQuitRegistrations--;
            exit = TakeExitIfReady();
        }
        if (exit) _dispatcher.Post(ExitWhenDoneAsync, "Exiting after command-line downloads completed");
    }

	    public void QuitWhenDone(Guid downloadId)
	    {
	        _ui.SuppressCompleteDialog(downloadId);
	        lock (_gate) { if (_exitRequested) return; _quitWhenDone.Add(downloadId); }
	        var item = _downloads.Find(downloadId);
	        if (item?.Status == DownloadStatus.Completed && TakeQuitWhenDone(downloadId))
	            _dispatcher.Post(ExitWhenDoneAsync, "Exiting after a completed command-line download");
	    }

    private bool TakeQuitWhenDone(Guid downloadId)
    {
        lock (_gate)
        {
            if (!_quitWhenDone.Remove(downloadId)) return false;
            _quitDownloadCompleted = true;
            return TakeExitIfReady();
        }
    }

    private bool TakeExitIfReady()
    {
        if (!_quitDownloadCompleted || _pendingQuitRegistrations != 0 || _quitWhenDone.Count != 0 || _exitRequested) return false;
        _exitRequested = true;
        return true;
    }

	    private async Task ExitWhenDoneAsync()
	    {
	        Log.Info("Command-line download finished; exiting (/q)");
	        await _exit();
	    }

    private void OnCompleted(DownloadItem item)
    {
        // Decided on the event's thread, before the announcement is posted.
        bool exit = TakeQuitWhenDone(item.Id);
        Guid id = item.Id;
        bool dialog = !exit && _ui.ShowsCompleteDialog(item);
        _dispatcher.Post(async () =>
        {
            var notifications = _settings.Current.Notifications;
            if (dialog)
            {
                if (notifications.SoundOnComplete) _ui.PlayCompletionSound();
            }
            else if (notifications.ToastOnComplete)
            {
                _ui.ShowToastCompleted(id);
            }
            else if (notifications.SoundOnComplete)
            {
                _ui.PlayCompletionSound();
            }
            if (exit) await ExitWhenDoneAsync();
        }, "Announcing a completed download");
    }

    private void OnFailed(DownloadItem item)
    {
        Guid id = item.Id;
        _dispatcher.Post(async () =>
        {
            // A failure the retry takes over is not announced.
            bool retrying = _retry != null;
            if (retrying) retrying = await _retry!(item);
            if (retrying) return;

            if (_settings.Current.Notifications.ToastOnError) _ui.ShowToastFailed(id);
        }, "Announcing a failed download");
    }

    private void OnRemoved(DownloadItem item)
    {
        bool exit;
        lock (_gate) exit = _quitWhenDone.Remove(item.Id) && TakeExitIfReady();
        if (exit)
            _dispatcher.Post(ExitWhenDoneAsync, "Exiting after a command-line download was removed");
    }

    public void Dispose()
    {
        _downloads.ItemCompleted -= OnCompleted;
        _downloads.ItemFailed -= OnFailed;
        _downloads.ItemRemoved -= OnRemoved;
    }
}
