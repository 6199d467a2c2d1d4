using System.Collections.Concurrent;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// Reacts to completions that happen while the Complete dialog is not on
/// screen - downloads from the browser extension, from previous sessions,
/// or from queues whose dialog was closed.
///
/// When a download finishes the coordinator works out, once, whether the
/// Complete dialog should be shown: from the options the item was given,
/// or from the General settings for items that are not in a queue. It keeps
/// the answer, because the dialog asks twice - when its window opens and
/// when the item reports that it finished - and the two have to agree,
/// whatever the settings say by then.
///
/// For an item whose dialog is closed it runs the same completion options
/// the dialog would have run: whether to show, open the file, the power
/// action. The dialogs themselves talk to it too - to take an item's
/// options, hold them while they are open, and work out whether they are
/// the ones to act.
/// </summary>
public sealed class CompletionCoordinator : IDisposable
{
    /// <summary>
    /// The one coordinator, set by the dialogs that create it - one per
    /// application.
    /// </summary>
    private static CompletionCoordinator? _current;

    private readonly IDownloadsServices _services;
    private readonly ICompletionUi _ui;

    /// <summary>The completion options of each download, until it is finished and decided on - then forgotten.</summary>
    private readonly ConcurrentDictionary<Guid, CompletionOptions> _options = new();

    /// <summary>
    /// Whether a dialog is still relying on a download's options - the number
    /// of dialogs holding it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _holds = new();

    /// <summary>
    /// What each download decided about its Complete dialog when it finished.
    /// Decided once: a dialog asks both when it opens and when the download
    /// reports that it finished, and the two have to be the same - even when
    /// the General setting is switched off in between.
    ///
    /// Values are whether to show the Complete dialog and whether the
    /// download's own options turned the dialog off.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (bool Show, bool Suppressed)> _handled = new();

    // Downloads whose own dialog has taken over the completion handling.
    private readonly ConcurrentDictionary<Guid, byte> _quiet = new();

    public CompletionCoordinator(IDownloadsServices services, ICompletionUi ui)
    {
        _services = services;
        _ui = ui;
        _services.ItemCompleted += OnItemCompleted;
        _services.ItemChanged += OnItemChanged;
        _services.ItemRemoved += OnItemRemoved;
    }

    /// <summary>The one coordinator - one per application.</summary>
    public static CompletionCoordinator Current
    {
        get => _current ?? throw new InvalidOperationException(
            "The completion coordinator was used before the dialogs created it.");
        set => _current = value;
    }

    internal static bool HasCurrent => _current is not null;

    /// <summary>Drop the application's coordinator.</summary>
    internal static void ResetCurrent()
    {
        _current?.Dispose();
        _current = null;
    }

    /// <summary>A download's completion options - made when it is asked for first.</summary>
    public CompletionOptions GetOrCreate(Guid id) => _options.GetOrAdd(id, _ => new CompletionOptions());

    /// <summary>
    /// Take a HOLD on a download - someone is relying on its options - and
    /// return the options. The holding has to be paired with
    /// <see cref="Release(Guid)"/>, once, when the dialog has let go
    /// of the download again.
    /// </summary>
    public CompletionOptions Hold(Guid id)
    {
        _holds.AddOrUpdate(id, 1, (_, n) => n + 1);
        return GetOrCreate(id);
    }

    /// <summary>A download's options, if one has been worked out for it.</summary>
    public bool TryGet(Guid id, out CompletionOptions? options) => _options.TryGetValue(id, out options);

    /// <summary>Release one HOLD on a download; when the last one goes, options still at their defaults go too.</summary>
    public void Release(Guid id)
    {
        if (_holds.AddOrUpdate(id, 0, (_, n) => Math.Max(0, n - 1)) == 0)
            _holds.TryRemove(id, out _);
        if (!IsHeld(id) && _options.TryGetValue(id, out var options) && options.IsDefault)
            _options.TryRemove(id, out _);
    }

    private bool IsHeld(Guid id) => _holds.TryGetValue(id, out var n) && n > 0;

    /// <summary>
    /// Whether the download's options turned the desktop Complete dialog off.
    /// </summary>
    public bool IsCompleteDialogSuppressed(Guid id) =>
        _options.TryGetValue(id, out var options) && options.ShowCompleteDialog == false
            || _handled.TryGetValue(id, out var handled) && handled.Suppressed;

    /// <summary>
    /// Whether the download's Complete dialog should be shown - decided from
    /// its options, or, when it has none, from the Complete Download
    /// preference for downloads that are not in a queue. Once decided it is
    /// remembered, so it does not change under an open dialog.
    /// </summary>
    public bool ShowsCompleteDialog(DownloadItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (_handled.TryGetValue(item.Id, out var handled))
            return handled.Show;
        _options.TryGetValue(item.Id, out var options);
        return Decide(item, options);
    }

    /// <summary>
    /// Stop the completion handling for a download - its own dialog has taken
    /// over, so this one must not open another. The download's options stay.
    /// </summary>
    public void SuppressCompleteDialog(Guid id) => _quiet[id] = 0;

    private bool Decide(DownloadItem item, CompletionOptions? o)
    {
        if (_quiet.ContainsKey(item.Id)) return false;   // explicitly taken by the item-specific dialog route
        return o?.ShowCompleteDialog
            // A download made without a dialog of its own - from the
            // extension, or from a past session - has no options at all.
            // It still answers to the Complete Download preference in
            // General. Queued files are separate: a queue completes its
            // own list, not each file, so a queued file is not shown by
            // itself.
            ?? _services.Settings.General.ShowCompleteDialog && item.QueueId == null;
    }

    /// <summary>Whether the Complete dialog decision for a download has already been made.</summary>
    public bool IsCompletionHandled(Guid id) => _handled.ContainsKey(id);

    public void Dispose()
    {
        _services.ItemCompleted -= OnItemCompleted;
        _services.ItemChanged -= OnItemChanged;
        _services.ItemRemoved -= OnItemRemoved;
    }

    /// <summary>The download completed. Returns true when the coordinator finished it itself.</summary>
    public async Task<bool> HandleCompletedAsync(Guid id)
    {
        var item = _services.Find(id);
        if (item?.Status != DownloadStatus.Complete) return false;
        _options.TryRemove(id, out var options);
        // The decision may already have been made; a download that reports
        // that it finished again must not be told something else this time.
        if (options is null && _handled.ContainsKey(id)) return false;
        var show = Decide(item, options);
        _handled[id] = (show, options?.ShowCompleteDialog == false);
        if (options is null)
        {
            if (show)
                _ui.ShowComplete(id);
            return true;
        }
        try
        {
            if (show)
                _ui.ShowComplete(id);
            if (options.OpenWhenDone && _services.FileExists(item.FullPath))
                _services.OpenFile(item.FullPath);
            if (options.PowerAction is CompletionAction.Sleep or CompletionAction.Hibernate or CompletionAction.Shutdown
                && await _ui.ConfirmPowerActionAsync(options.PowerAction))   // the countdown, which the user can cancel
                await _services.PerformPowerActionAsync(options.PowerAction, options.ForceTerminate);
        }
        catch (Exception ex) { Log.Error("Completion options failed", ex); }
        return true;
    }

    private void OnItemCompleted(DownloadItem item)
    {
        var id = item.Id;
        _ui.Post(() => _ = HandleCompletedAsync(id));
    }

    private void OnItemChanged(DownloadItem item)
    {
        var id = item.Id;
        if (item.Status != DownloadStatus.Complete)
            _handled.TryRemove(id, out _);     // so a retried download is decided from scratch
        if (!_options.TryGetValue(id, out var o)) return;
        // "Remember the speed limit for new downloads" off: the limit the
        // user set for this one goes with it, and the General default tells
        // each new download what limit it gets anyway.
        if (!o.RememberSpeedLimit && item.SpeedLimit > 0
            && item.Status is DownloadStatus.Downloading or DownloadStatus.Preparing)
            _ui.Post(() => _services.SetSpeedLimit(id, 0));
        if (item.Status == DownloadStatus.Preparing && !IsHeld(id))
            _options.TryRemove(id, out _);
    }

    private void OnItemRemoved(DownloadItem item)
    {
        _options.TryRemove(item.Id, out _);
        _handled.TryRemove(item.Id, out _);
        _quiet.TryRemove(item.Id, out _);
    }
}
