using System.ComponentModel;
using System.IO;
using System.Windows;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Shell;

/// <summary>Owns the toast windows. Disposing closes every open toast and ignores later requests.</summary>
public sealed class ToastManager : IDisposable
{
    public const int MaxVisible = 4;
    private const double EdgeGap = 0;
    public static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(6);
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(10);

    private readonly IDownloadManager _downloads;
    private readonly SettingsService _settings;
    private readonly IShellInteractions _shell;
    private readonly Action _showMainWindow;
    private readonly Action<string>? _showQueue;
    private readonly List<ToastWindow> _open = [];
    private bool _disposed;

    // Recently raised events. The time of the last attempt tells a new attempt of a retried download
    // apart from the same event raised again.
    private readonly Dictionary<(Guid Id, string? Queue, ToastKind Kind), (DateTime? Attempt, long At)> _recent = [];

    /// <summary>Where the stack sits and which way it grows. Injectable for tests.</summary>
    internal Func<ToastAnchor> Anchor { get; set; } = ToastAnchor.Current;

    /// <summary>The current notification state. Injectable for tests.</summary>
    internal Func<NotifyMode> Mode { get; set; } = ShellNative.QueryNotifyMode;

    /// <summary>The shell notification sound. Injectable for tests.</summary>
    internal Action PlaySound { get; set; } = ShellNative.PlayNotificationSound;

    /// <summary>The clock the repeat window is measured with, in milliseconds.</summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    public ToastManager(IDownloadManager downloads, SettingsService settings,
        IShellInteractions shell, Action showMainWindow, Action<string>? showQueue = null)
    {
        _downloads = downloads;
        _settings = settings;
        _shell = shell;
        _showMainWindow = showMainWindow;
        _showQueue = showQueue;
    }

    /// <summary>The area toasts are tiled in. Setting it replaces the anchor with one at the bottom right
    /// of the given rectangle.</summary>
    internal Func<Rect> WorkArea { get => () => Anchor().Area; set { ArgumentNullException.ThrowIfNull(value);
        Anchor = () => new ToastAnchor(value(), false, false); } }

    public IReadOnlyList<ToastWindow> OpenToasts => _open;

    /// <summary>Raised for a download that just finished. Does nothing if its setting is off.</summary>
    public bool ShowCompleted(Guid downloadId)
    {
        if (_disposed || _downloads.Find(downloadId) is not { } item) return false;
        if (IsRepeat((downloadId, null, ToastKind.Completed), item.LastTryAt))
            return IsShowing(downloadId, ToastKind.Completed);

        // The sound and the toast are separate settings; the sound plays only in the active mode.
        var notifications = _settings.Current.Notifications;
        var mode = Mode();
        if (notifications.SoundOnComplete && mode == NotifyMode.Active) PlaySound();
        if (!notifications.ToastOnComplete || mode == NotifyMode.Suppressed) return false;
        var model = ToastModel.Completed(item, _settings.Current.Categories,
            new RelayCommand(() => OpenFile(downloadId)),
            new RelayCommand(() => OpenFolder(downloadId)),
            new RelayCommand(_showMainWindow));
        return Show(model, waitForUser: mode == NotifyMode.Silent);
    }

    /// <summary>Plays the completion sound without a toast.</summary>
    public void PlayCompletionSoundAlone()
    {
        if (!_disposed && _settings.Current.Notifications.SoundOnComplete && Mode() == NotifyMode.Active) PlaySound();
    }

    /// <summary>Raised for a download whose last attempt ended in an error.</summary>
    public bool ShowFailed(Guid downloadId)
    {
        if (_disposed || _downloads.Find(downloadId) is not { } item) return false;
        if (IsRepeat((downloadId, null, ToastKind.Failed), item.LastTryAt))
            return IsShowing(downloadId, ToastKind.Failed);
        var mode = Mode();
        if (!_settings.Current.Notifications.ToastOnError || mode == NotifyMode.Suppressed) return false;
        var model = ToastModel.Failed(item,
            new RelayCommand(() => Retry(downloadId)),
            new RelayCommand(() => RefreshAddress(downloadId)),
            new RelayCommand(_showMainWindow));
        return Show(model, waitForUser: mode == NotifyMode.Silent);
    }

    /// <summary>Raised once, when a queue has nothing left in it.</summary>
    public bool ShowQueueFinished(QueueDefinition queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        if (_disposed || IsRepeat((Guid.Empty, queue.Id, ToastKind.QueueFinished), null)) return false;
        var mode = Mode();
        if (!_settings.Current.Notifications.ToastOnComplete || mode == NotifyMode.Suppressed) return false;
        var completed = _downloads.Items.Count(i => i.Status == DownloadStatus.Finished
                                                  && string.Equals(i.QueueId, queue.Id, StringComparison.Ordinal));
        var queueId = queue.Id;
        var open = new RelayCommand(() =>
        {
            if (_showQueue != null) _showQueue(queueId);
            else _showMainWindow();
            DismissQueue(queueId);
        });
        var model = ToastModel.QueueFinished(queue, QueueItemViewModel.DisplayName(queue), completed, open);
        return Show(model, waitForUser: mode == NotifyMode.Silent);
    }

    private bool IsRepeat((Guid Id, string? Queue, ToastKind Kind) key, DateTime? attempt)
    {
        var now = Clock();
        if (_recent.TryGetValue(key, out var seen) && seen.Attempt == attempt
            && now - seen.At < RepeatWindow.TotalMilliseconds)
            return true;
        if (_recent.Count > 64)
            foreach (var stale in _recent.Where(p => now - p.Value.At >= RepeatWindow.TotalMilliseconds)
                         .Select(p => p.Key).ToArray())
                _recent.Remove(stale);
        _recent[key] = (attempt, now);
        return false;
    }

    private bool IsShowing(Guid downloadId, ToastKind kind)
        => _open.Any(t => t.Model.DownloadId == downloadId && t.Model.Kind == kind && t.IsOpen);

    /// <summary>Shows a toast, replacing an earlier one for the same download. Returns false if the
    /// manager has already been disposed.</summary>
    internal bool Show(ToastModel model, bool waitForUser = false)
    {
        if (_disposed) return false;
        // One toast per download, never a stack of duplicates.
        foreach (var stale in _open.Where(t => t.Model.DownloadId == model.DownloadId && t.Model.QueueId == model.QueueId)
                     .ToArray())
            stale.Dismiss(animate: false);

        while (_open.Count >= MaxVisible) _open[0].Dismiss(animate: false);

        var toast = new ToastWindow(model) { WaitsForUser = waitForUser };
        model.CloseCommand = new RelayCommand(() => toast.Dismiss(animate: true));
        toast.Dismissed += (_, _) =>
        {
            _open.Remove(toast);
            Reflow();
        };
        _open.Add(toast);
        toast.ShowOffscreen();
        Reflow();
        toast.FadeIn();
        return true;
    }

    private void Reflow()
    {
        if (_open.Count == 0) return;
        var anchor = Anchor();
        var wa = anchor.Area;
        // _open is in show order: the newest toast sits nearest the edge and each earlier one beyond it,
        // overlapping by 16 units.
        var edge = anchor.AtTop ? wa.Top + EdgeGap : wa.Bottom - EdgeGap;
        for (var i = _open.Count - 1; i >= 0; i--)
        {
            var toast = _open[i];
            var width = toast.ActualWidth;
            var height = toast.ActualHeight;
            toast.Left = anchor.AtLeft ? wa.Left + EdgeGap : wa.Right - EdgeGap - width;
            if (anchor.AtTop) { toast.Top = edge; edge += height - 16; }
            else { toast.Top = edge - height; edge -= height - 16; }
        }
    }

    private void OpenFile(Guid id)
    {
        if (_downloads.Find(id) is not { } item) return;
        DismissFor(id);
        try
        {
            // If the file is no longer there, the user is asked how to resolve it.
            if (_shell.FileExists(item.FullPath)) _shell.OpenFile(item.FullPath);
            else MainViewModel.ResolveMissingFile(_shell.ShowMessage(MainViewModel.FileMissingMessage(DownloadRowViewModel.DisplayName(item), item.FullPath)),
                id, _downloads);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException or IOException)
        {
            Log.Warn("Opening a finished download failed", ex);
        }
    }

    private void OpenFolder(Guid id)
    {
        if (_downloads.Find(id) is not { } item) return;
        try
        {
            _shell.ShowInFolder(_shell.FileExists(item.FullPath) ? item.FullPath : item.SaveDirectory);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warn("Opening the download folder failed", ex);
        }
        DismissFor(id);
    }

    private void Retry(Guid id)
    {
        try { _downloads.Start(id); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Log.Warn("Retrying a failed download failed", ex);
        }
        DismissFor(id);
    }

    /// <summary>Opens the refresh-address flow for the download. If that fails, the main window is
    /// shown instead.</summary>
    private void RefreshAddress(Guid id)
    {
        DismissFor(id);
        try { _shell.ShowRefreshAddress(id); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Log.Warn("Refresh download address could not be opened from a notification", ex);
            _showMainWindow();
        }
    }

    private void DismissFor(Guid id)
    {
        // Queue summaries are left alone.
        foreach (var toast in _open.Where(t => t.Model.DownloadId == id && t.Model.QueueId is null).ToArray())
            toast.Dismiss(animate: true);
    }

    private void DismissQueue(string queueId)
    {
        foreach (var toast in _open.Where(t => t.Model.QueueId == queueId).ToArray())
            toast.Dismiss(animate: true);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var toast in _open.ToArray()) toast.Dismiss(animate: false);
        _open.Clear();
    }
}
