using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Common;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shell;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// View model of one download's progress window. It re-reads the download on every polling pass and
/// raises every changing property at once. It also keeps the user's per-download choices for speed
/// limit and completion.
/// </summary>
public sealed class ProgressViewModel : ViewModelBase
{
    /// <summary>
    /// Settable so the wait for the browser's cookies can be shortened.
    /// </summary>
    public static TimeSpan CookieTimeout { get; set; } = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan RestartingLimitDelay = TimeSpan.FromMilliseconds(600);

    private static readonly string[] LiveProperties =
    [
        nameof(FileName),
        nameof(Url),
        nameof(Title),
        nameof(StatusLine),
        nameof(FileSizeText),
        nameof(DownloadedText),
        nameof(TransferRateText),
        nameof(TimeLeftText),
        nameof(ResumeText),
        nameof(Progress),
        nameof(IsIndeterminate),
        nameof(ProgressState),
        nameof(Status),
        nameof(IsError),
        nameof(ErrorText),
        nameof(CanRefreshAddress),
        nameof(Recovery),
        nameof(RecoveryText),
        nameof(HasRecovery),
        nameof(IsProcessing),
        nameof(IsDownloading),
        nameof(CanPause),
        nameof(CanResume),
        nameof(IsQueued),
        nameof(PauseResumeText),
        nameof(PauseResumeTip),
        nameof(TaskbarProgress),
        nameof(TaskbarState),
        nameof(Segments),
        nameof(SegmentsRevision),
        nameof(MapTotalBytes),
        nameof(ConnectionsSummary)
    ];

    private const int SpeedSampleEveryTicks = 2;

    private readonly IDownloadsServices _services;
    private readonly CompletionCoordinator _completion;
    private readonly CompletionOptions _options;
    private readonly Guid _id;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _limitCts;
    private bool _signingIn;
    // Polling faults must not spam the log on every tick.
    private bool _tickFailed;

    private Pelbezo.Core.Models.DownloadItem? _item;
    private int _ticks;
    private bool _completedRaised;
    private bool _removedRaised;

    // When off the connection runs unlimited.
    private bool _useSpeedLimiter;
    private double _speedLimitKBps;
    private CompletionOption _selectedPowerOption;
    private IReadOnlyList<CompletionOption> _powerOptions;
    private int _segmentsRevision;
    /// <summary>
    /// The limit in bytes/s as last sent or last seen on the item. SyncSpeedLimit compares against
    /// it to tell an outside change from this window's own.
    /// </summary>
    private long _knownLimit;

    // The state of an idle download whose segments were last shown, so that the
    // detail cards are not rebuilt on every tick while nothing moves.
    private (DownloadStatus Status, long Downloaded, long Total)? _idleSegmentsOf;

    private const char Lrm = '\u200E';
    private const char Rle = '\u202B';
    private const char Pdf = '\u202C';

    private (string Path, bool Found, long At) _cookiesCheck;

    internal static bool DetailsOpenByDefault { get; set; }

    private readonly CancellationTokenSource _lifetime = new();

    // The choice is remembered for the next progress window, within this run.
    private bool _detailsVisible = DetailsOpenByDefault;
    private SegmentSnapshot[] _segments = [];
    /// <summary>
    /// -1 until the first segment map is built.
    /// </summary>
    private long _mapTotal = -1;

    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    public string FileName { get; private set; } = "";

    public string Url { get; private set; } = "";

    public string Title { get; private set; } = "";

    public string StatusLine { get; private set; } = "";

    public string FileSizeText { get; private set; } = "";

    public string DownloadedText { get; private set; } = "";

    public string TransferRateText { get; private set; } = "";

    public string TimeLeftText { get; private set; } = "";

    public string ResumeText { get; private set; } = "";

    public ObservableCollection<ConnectionRow> Connections { get; } = [];

    public string ConnectionsSummary { get; private set; } = "";

    public SpeedHistory SpeedHistory { get; } = new(120);

    public Task PendingLimitTask { get; private set; } = Task.CompletedTask;

    public ProgressViewModel(IDownloadsServices services, CompletionCoordinator completion, Guid id,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _services = services;
        _completion = completion;
        _id = id;
        _delay = delay ?? Task.Delay;
        // The options are held for this id for the window's lifetime and released in OnDisposed;
        // Hold and Release must stay paired.
        _options = completion.Hold(id);
        _item = services.Find(id);
        _powerOptions = BuildPowerOptions();
        // A stored action that is not offered, such as hibernate on a machine that cannot
        // hibernate, falls back to the first entry, "do nothing".
        _selectedPowerOption = _powerOptions.FirstOrDefault(o => o.Action == _options.PowerAction) ?? _powerOptions[0];

        var limit = _item?.SpeedLimit ?? 0;
        _knownLimit = limit;
        _useSpeedLimiter = limit > 0;
        var current = limit > 0 ? limit : services.Settings.Connection.GlobalSpeedLimit;
        // Converts bytes/s to whole KB/s, at least 1, so an unlimited global setting of 0 still
        // gives the box a legal value. Example: 1,572,864 B/s gives 1536 KB/s, and 0 gives 1.
        _speedLimitKBps = Math.Max(1, Math.Round(current / 1024d));
        _limitInMegabytes = PrefersMegabytes(current);

        PauseResumeCommand = new RelayCommand(PauseOrResume, () => _item is not null && (CanPause || CanResume));
        CancelCommand = new RelayCommand(CancelDownload);
        ToggleDetailsCommand = new RelayCommand(() => IsDetailsVisible = !IsDetailsVisible);
        RetryCommand = new RelayCommand(() =>
        {
            if (_item is not null) _services.Start(_id);
            Tick();
        }, () => IsError);
        RefreshAddressCommand = new RelayCommand(() => RefreshAddressRequested?.Invoke(this, EventArgs.Empty),
            () => CanRefreshAddress);
        RecoveryCommand = new AsyncRelayCommand(RecoverAsync, () => Recovery != ErrorRecovery.None && !_signingIn);

        // Fills every property before the view first binds, so the window never shows blank
        // fields.
        Tick();
    }

    public event EventHandler? Completed;

    public event EventHandler? Removed;

    public event EventHandler? CloseRequested;

    public event EventHandler? RefreshAddressRequested;

    public event EventHandler? InstallComponentsRequested;

    public Guid Id => _id;

    public RelayCommand PauseResumeCommand { get; }

    public RelayCommand CancelCommand { get; }

    public RelayCommand ToggleDetailsCommand { get; }

    public RelayCommand RetryCommand { get; }

    public RelayCommand RefreshAddressCommand { get; }

    public AsyncRelayCommand RecoveryCommand { get; }

    public double Progress { get; private set; }

    public bool IsIndeterminate { get; private set; }

    public ProgressVisualState ProgressState { get; private set; }

    public DownloadStatus Status { get; private set; }

    public bool IsError => Status == DownloadStatus.Error;

    public string? ErrorText { get; private set; }

    /// <summary>
    /// The download failed in a way that a fresh address from the source page can fix.
    /// </summary>
    public bool CanRefreshAddress => Recovery == ErrorRecovery.RefreshAddress;

    public ErrorRecovery Recovery { get; private set; }

    public string? RecoveryText => Recovery switch
    {
        ErrorRecovery.RefreshAddress => Loc.Get("S.Dl.Progress.RefreshAddress"),
        ErrorRecovery.BrowserSignIn => Loc.Get(_signingIn
            ? "S.Dl.SignIn.Busy" : "S.Dl.Progress.UseBrowserSignIn"),
        ErrorRecovery.OpenFolder => Loc.Get("S.Dl.Progress.OpenFolder"),
        ErrorRecovery.InstallComponents => Loc.Get("S.Dl.Progress.InstallComponents"),
        _ => null
    };

    public bool HasRecovery => Recovery != ErrorRecovery.None;

    public bool IsProcessing => Status == DownloadStatus.IsProcessing;

    public bool IsDownloading => Status == DownloadStatus.Downloading;

    public bool CanPause => _item is not null && (_item.IsActive || _item.Status == DownloadStatus.InQueue);

    public bool CanResume => _item is not null && !CanPause && _item.CanStart;

    // Queued transfers cannot be paused, but "Stop" pulls them out of the queue.
    public bool IsQueued => _item?.Status == DownloadStatus.InQueue;

    // The second button reads "Stop" for queued transfers.
    public string PauseResumeText => Loc.Get(IsQueued ? "S.Dl.Progress.Stop"
        : CanPause ? "S.Dl.Progress.Pause" : IsError ? "S.Dl.Progress.Retry" : "S.Dl.Progress.Resume");

    public string? PauseResumeTip => IsQueued ? Loc.Get("S.Dl.Progress.StopTip") : null;

    public double TaskbarProgress => IsIndeterminate ? 0 : Progress;

    public TaskbarItemProgressState TaskbarState => ProgressState switch
    {
        // The marquee means work is going on but no size is known yet -- dots, not a bar.
        _ when IsIndeterminate => TaskbarItemProgressState.Indeterminate,
        ProgressVisualState.Connecting or ProgressVisualState.Downloading or ProgressVisualState.Processing
            => TaskbarItemProgressState.Normal,
        ProgressVisualState.Paused => TaskbarItemProgressState.Paused,
        ProgressVisualState.Error => TaskbarItemProgressState.Error,
        _ => TaskbarItemProgressState.None
    };

    public bool IsDetailsVisible
    {
        get => _detailsVisible;
        set
        {
            if (!Set(ref _detailsVisible, value)) return;
            DetailsOpenByDefault = value;
            Raise(nameof(DetailsButtonText));
        }
    }

    public string DetailsButtonText => Loc.Get(IsDetailsVisible ? "S.Dl.Progress.HideDetails" : "S.Dl.Progress.ShowDetails");

    public IReadOnlyList<SegmentSnapshot> Segments => _segments;

    public int SegmentsRevision => _segmentsRevision;

    public long MapTotalBytes => _mapTotal;

    public bool UseSpeedLimiter
    {
        get => _useSpeedLimiter;
        set { if (Set(ref _useSpeedLimiter, value)) ApplySpeedLimit(); }
    }

    public double SpeedLimitKBps
    {
        get => _speedLimitKBps;
        set
        {
            // NaN becomes 1. Other values are rounded to whole KB/s and kept within 1..10,000,000.
            var kb = Math.Clamp(double.IsNaN(value) ? 1 : Math.Round(value), 1, MaxLimitKBps);
            if (!Set(ref _speedLimitKBps, kb)) return;
            Raise(nameof(SpeedLimitValue));
            if (UseSpeedLimiter) ScheduleSpeedLimit();
        }
    }

    // The value box and its unit are one control. The range and the step follow
    // the unit, so MB moves in halves and shows one decimal.
    private const double MaxLimitKBps = 10_000_000;

    private bool _limitInMegabytes;

    /// <summary>
    /// The <see cref="SpeedLimitKBps"/> stored value is always KB/s; megabytes are
    /// only shown against it, rounded to one decimal.
    /// </summary>
    public double SpeedLimitValue
    {
        get => _limitInMegabytes ? Math.Round(_speedLimitKBps / 1024, 1) : _speedLimitKBps;
        // In MB the entry is scaled to KB before the KB setter rounds it, so 1.5 becomes 1536. An
        // empty or invalid MB entry (NaN) becomes 0.1 MB, which is 102 KB/s.
        set => SpeedLimitKBps = _limitInMegabytes ? (double.IsNaN(value) ? 0.1 : value) * 1024 : value;
    }

    /// <summary>
    /// Switching the unit restates the shown value and the range of the box in the new unit.
    /// </summary>
    public bool LimitInMegabytes
    {
        get => _limitInMegabytes;
        set
        {
            if (!Set(ref _limitInMegabytes, value)) return;
            Raise(nameof(LimitInKilobytes), nameof(SpeedLimitValue), nameof(LimitDecimalPlaces),
                nameof(LimitIncrement), nameof(LimitMinimum), nameof(LimitMaximum));
        }
    }

    public bool LimitInKilobytes
    {
        get => !_limitInMegabytes;
        set => LimitInMegabytes = !value;
    }

    public int LimitDecimalPlaces => _limitInMegabytes ? 1 : 0;

    public double LimitIncrement => _limitInMegabytes ? 0.5 : 64;

    public double LimitMinimum => _limitInMegabytes ? 0.1 : 1;

    /// <summary>
    /// Example: floor(10,000,000 / 1024) = 9765 MB, and 9765 × 1024 = 9,999,360 KB/s, which stays
    /// under the KB clamp.
    /// </summary>
    public double LimitMaximum => _limitInMegabytes ? Math.Floor(MaxLimitKBps / 1024) : MaxLimitKBps;

    /// <summary>
    /// Preselects the unit a stored limit is most readably shown in.
    /// </summary>
    private static bool PrefersMegabytes(long bytesPerSecond) =>
        // 1 MB/s and above, when the rate is a whole number of tenths of a MB.
        bytesPerSecond >= 1048576 && bytesPerSecond * 10 % 1048576 == 0;

    public bool RememberSpeedLimit
    {
        get => _options.RememberSpeedLimit;
        set
        {
            if (_options.RememberSpeedLimit == value) return;
            _options.RememberSpeedLimit = value;
            Raise();
        }
    }

    private void ApplySpeedLimit()
    {
        // A pending delayed change is superseded by this one.
        _limitCts?.Cancel();
        _limitCts = null;
        if (_item is null) return;
        // SpeedLimitKBps is always a whole number, so this product is exact. _knownLimit is set
        // before the service call so the next SyncSpeedLimit does not mistake this change for an
        // outside one.
        _knownLimit = UseSpeedLimiter ? (long)(SpeedLimitKBps * 1024) : 0;
        _services.SetSpeedLimit(_id, _knownLimit);
    }

    private void ScheduleSpeedLimit()
    {
        // The box raises a limit for every notch of the spinner. A running media
        // download restarts to take a new limit, so for it the change waits until
        // the value has settled.
        if (_item is { IsActive: true, Kind: DownloadKind.Media, Media: { } media }
            && media.Mode != MediaDownloadMode.Videoless)
        {
            _limitCts?.Cancel();
            var cts = new CancellationTokenSource();
            _limitCts = cts;
            PendingLimitTask = ApplyWhenSettledAsync(cts.Token);
            return;
        }

        ApplySpeedLimit();
    }

    private async Task ApplyWhenSettledAsync(CancellationToken ct)
    {
        // The last press within the delay defines the limit.
        try { await _delay(RestartingLimitDelay, ct); }
        catch (OperationCanceledException) { return; }
        // The token can be cancelled just after the delay finishes. If the limiter was switched
        // off meanwhile, its setter has already applied "unlimited", which must not be overwritten
        // here.
        if (!ct.IsCancellationRequested && !IsDisposed && UseSpeedLimiter) ApplySpeedLimit();
    }

    public bool ShowCompleteDialog
    {
        get => _options.ShowCompleteDialog ?? _services.Settings.General.ShowCompleteDialog;
        set
        {
            if (ShowCompleteDialog == value) return;
            _options.ShowCompleteDialog = value;
            Raise();
        }
    }

    public bool OpenWhenDone
    {
        get => _options.OpenWhenDone;
        set
        {
            if (_options.OpenWhenDone == value) return;
            _options.OpenWhenDone = value;
            Raise();
        }
    }

    public IReadOnlyList<CompletionOption> PowerOptions => _powerOptions;

    public CompletionOption SelectedPowerOption
    {
        get => _selectedPowerOption;
        set
        {
            // A null selection is ignored, so the stored action keeps its last value.
            if (value is null || !Set(ref _selectedPowerOption, value)) return;
            _options.PowerAction = value.Action;
            Raise(nameof(IsForceAvailable));
        }
    }

    public bool ForceTerminate
    {
        get => _options.ForceTerminate;
        set
        {
            if (_options.ForceTerminate == value) return;
            _options.ForceTerminate = value;
            Raise();
        }
    }

    public bool IsForceAvailable => _selectedPowerOption.Action != CompletionAction.None;

    private IReadOnlyList<CompletionOption> BuildPowerOptions()
    {
        var options = new List<CompletionOption>
        {
            new(CompletionAction.None, Loc.Get("S.Progress.DoNothing")),
            new(CompletionAction.Shutdown, Loc.Get("S.Progress.Shutdown")),
            new(CompletionAction.Sleep, Loc.Get("S.Progress.Sleep"))
        };
        if (_services.CanHibernate) options.Add(new CompletionOption(CompletionAction.Hibernate, Loc.Get("S.Progress.Hibernate")));
        return options;
    }

    /// <summary>
    /// One polling pass; exposed so the window and the tests drive the same code.
    /// </summary>
    public void Tick()
    {
        // Polling passes that arrive after disposal are dropped.
        if (IsDisposed) return;
        try
        {
            Refresh();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A fault inside one property must not kill the timer for the rest of the
            // session; the next pass may see consistent state again.
            if (!_tickFailed)
            {
                Log.Warn("The progress window could not read the download's state", ex);
                _tickFailed = true;
            }
            else Log.Debug($"Progress refresh failed again: {ex.GetType().Name}");
        }
    }

    private void Refresh()
    {
        var item = _services.Find(_id);
        _item = item;
        if (item is null)
        {
            // Raised at most once, and only once someone listens. With no handler the flag stays
            // unset, so a later subscriber still hears of the removal.
            if (!_removedRaised && Removed is { } removed)
            {
                _removedRaised = true;
                removed(this, EventArgs.Empty);
            }
            return;
        }

        _ticks++;
        var downloaded = item.CurrentDownloaded;
        var total = item.TotalBytes;
        // A completed download always reads as 100 %, whatever its byte counts say.
        var progress = item.Status == DownloadStatus.Completed ? 1 : item.Progress;

        FileName = item.FileName;
        // Credentials in the address are masked before display.
        Url = DownloadUrl.MaskPassword(item.Url);
        Status = item.Status;

        Recovery = RecoveryFor(item, _services.Settings.Media.UseBrowserCookies, HasBrowserCookies(item));
        StatusLine = item.Status switch
        {
            // A metered processing pass shows its own percentage.
            DownloadStatus.IsProcessing when item.ProcessingProgress >= 0 =>
                Loc.Format("S.Dl.Progress.DetailPercent", DownloadText.Detail(item, _services.Queues),
                    DownloadText.PlainWholePercent(item.ProcessingProgress)),
            DownloadStatus.Error => DownloadText.ShortError(item),
            _ => DownloadText.Detail(item, _services.Queues)
        };

        FileSizeText = DownloadText.Size(total);
        DownloadedText = DownloadText.Downloaded(downloaded, total, 2);
        TransferRateText = item.Status == DownloadStatus.Downloading && item.Speed > 0
            ? Format.Speed(item.Speed) : "—";
        TimeLeftText = item.Status == DownloadStatus.Downloading && item.EtaSeconds >= 0
            ? Loc.Duration(item.EtaSeconds) : "—";
        ResumeText = DownloadText.Resume(DownloadText.ResumeOf(item));
        // The recovery message explains the error more specifically; the generated
        // one is the fallback.
        ErrorText = item.Status == DownloadStatus.Error
            ? RecoveryMessage(item, Recovery) ?? DownloadText.Error(item) : null;

        switch (item.Status)
        {
            case DownloadStatus.Starting:
                ProgressState = ProgressVisualState.Connecting;
                // The marquee runs until the first bytes arrive.
                IsIndeterminate = downloaded <= 0;
                Progress = progress;
                break;
            case DownloadStatus.IsProcessing:
                // The processing pass reports its own percentage; only an unknown one
                // stays indeterminate.
                ProgressState = ProgressVisualState.Processing;
                IsIndeterminate = item.ProcessingProgress < 0;
                // An unknown processing percentage shows a full bar under the marquee. A known one
                // is clamped to 0..1.
                Progress = item.ProcessingProgress < 0 ? 1 : Math.Clamp(item.ProcessingProgress, 0d, 1d);
                break;
            default:
                ProgressState = item.Status switch
                {
                    DownloadStatus.Downloading => ProgressVisualState.Downloading,
                    DownloadStatus.Paused => ProgressVisualState.Paused,
                    DownloadStatus.Error => ProgressVisualState.Error,
                    DownloadStatus.Completed => ProgressVisualState.Completed,
                    DownloadStatus.InQueue or DownloadStatus.Waiting => ProgressVisualState.Queued,
                    _ => ProgressVisualState.None
                };
                // Written as !(total > 0) so that a size of 0 or less counts as unknown.
                IsIndeterminate = item.Status == DownloadStatus.Downloading && !(total > 0);
                Progress = progress;
                break;
        }

        // -1 means no percentage, so the title shows only the name. ComposeTitle trims the
        // leftover separator.
        var percentValue = item.Status == DownloadStatus.IsProcessing ? item.ProcessingProgress
            : total > 0 || item.Status == DownloadStatus.Completed ? progress : -1;
        Title = ComposeTitle(percentValue >= 0 ? DownloadText.WholePercent(percentValue) : "", item.FileName);

        SyncSpeedLimit(item);

        UpdateSegments(item);
        // One speed sample every other tick.
        if (_ticks % SpeedSampleEveryTicks == 1 || _ticks == 1)
            SpeedHistory.Add(item.Status == DownloadStatus.Downloading ? item.Speed : 0);
        // Every live property is raised on every pass, so a new one must be added to
        // LiveProperties.
        Raise(LiveProperties);
        PauseResumeCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
        RefreshAddressCommand.RaiseCanExecuteChanged();
        RecoveryCommand.RaiseCanExecuteChanged();

        // Raised once for each time the download turns Completed. The flag is reset whenever it is
        // not completed, so one that is restarted and finishes again raises the event again.
        if (item.Status == DownloadStatus.Completed && !_completedRaised && Completed is { } completed)
        {
            _completedRaised = true;
            completed(this, EventArgs.Empty);
        }
        else if (item.Status != DownloadStatus.Completed)
        {
            _completedRaised = false;
        }
    }

    /// <summary>
    /// A file name in the other language direction than the UI would otherwise
    /// reorder the percentage and the separator next to it. Forcing the percentage
    /// to an LTR run and the name to an RTL embedding keeps the pieces in order.
    /// </summary>
    internal static string ComposeTitle(string percent, string fileName)
    {
        if (!LocalizationManager.IsRightToLeft
            && Ui.DetectDirection(fileName) == System.Windows.FlowDirection.RightToLeft)
        {
            // LRM on both sides keeps the digits and the percent sign together as a left-to-right
            // run.
            if (percent.Length > 0) percent = Lrm + percent + Lrm;
            fileName = Rle + fileName + Pdf;
        }
        return Loc.Format("S.Progress.TitleFormat", percent, fileName).Trim();
    }

    /// <summary>
    /// Takes limit changes made outside this window. It writes the backing fields directly, because
    /// the setters would send the limit back to the service. When the limit drops to 0, the last
    /// KB/s value is kept so that re-enabling restores it.
    /// </summary>
    private void SyncSpeedLimit(DownloadItem item)
    {
        if (item.SpeedLimit == _knownLimit) return;
        _knownLimit = item.SpeedLimit;
        _useSpeedLimiter = _knownLimit > 0;
        if (_knownLimit > 0) _speedLimitKBps = Math.Max(1, Math.Round(_knownLimit / 1024d));
        Raise(nameof(UseSpeedLimiter), nameof(SpeedLimitKBps), nameof(SpeedLimitValue));
    }

    private void UpdateSegments(DownloadItem item)
    {
        var state = (item.Status, item.CurrentDownloaded, item.TotalBytes);
        // An active transfer is rebuilt on every pass. An idle one is rebuilt only when its status
        // or byte counts change.
        if (!item.IsActive && _idleSegmentsOf == state) return;
        _idleSegmentsOf = item.IsActive ? null : state;

        var transfer = ActiveTransfer(item);
        SegmentSnapshot[] snapshots;
        long total;
        if (transfer is null)
        {
            snapshots = [];
            total = item.TotalBytes;
        }
        else
        {
            // Falls back to the stored segments when there are no live ones. Those are never shown
            // as active.
            snapshots = transfer.LiveSegments;
            if (!item.IsActive)
            {
                // A closed transfer has no in-flight tasks; showing a stale Active
                // flag there would be a lie.
                snapshots = snapshots.Length > 0
                    ? snapshots.Select(s => s with { Active = false, Speed = 0 }).ToArray()
                    : transfer.Snapshot().Select(s => new SegmentSnapshot(s.Start, s.End, s.Downloaded, false, 0)).ToArray();
            }
            else if (snapshots.Length == 0)
            {
                snapshots = transfer.Snapshot().Select(s => new SegmentSnapshot(s.Start, s.End, s.Downloaded, false, 0)).ToArray();
            }

            // A transfer that does not know its size yet uses the item's total.
            total = transfer.TotalBytes > 0 ? transfer.TotalBytes : item.TotalBytes;
        }

        // A completed download without segments is shown as one full segment.
        if (item.Status == DownloadStatus.Completed && total > 0 && snapshots.Length == 0)
            snapshots = [new SegmentSnapshot(0, total - 1, total, false, 0)];

        // Example: a finished download of 1000 bytes without segments gets one segment 0..999,
        // fully downloaded; End is inclusive.
        _segments = snapshots;
        _mapTotal = total;
        // The revision changes on every rebuild, so the map view can tell that it must redraw.
        _segmentsRevision++;

        var activeCount = 0;
        // Rows are reused by index and extra ones are trimmed, so the list is not rebuilt on every
        // pass.
        for (var i = 0; i < snapshots.Length; i++)
        {
            if (snapshots[i].Active) activeCount++;
            if (i < Connections.Count)
                Connections[i].Update(snapshots[i], item.Status);
            else
                Connections.Add(new ConnectionRow(i + 1, snapshots[i], item.Status));
        }
        while (Connections.Count > snapshots.Length) Connections.RemoveAt(Connections.Count - 1);

        // With no per-download count, the default connection count is used. Math.Max keeps the
        // summary from reading more active connections than allowed.
        var allowed = item.Connections > 0 ? item.Connections : _services.Settings.Connection.DefaultConnections;
        // Active against allowed connections while the transfer runs; once resting
        // only the number of parts is real.
        ConnectionsSummary = item.IsActive
            ? Loc.Format("S.Details.ConnectionsValue", activeCount, Math.Max(allowed, activeCount))
            : Loc.Format("S.Dl.Progress.Segments", snapshots.Length);
    }

    /// <summary>
    /// Which connection list of a download to show.
    /// A whole-file transfer has its own; a media one has a stream per track: the
    /// unfinished one that is moving, else the first unfinished one, else the largest.
    /// </summary>
    internal static Pelbezo.Core.Models.TransferState? ActiveTransfer(Pelbezo.Core.Models.DownloadItem item)
    {
        if (item.Kind != DownloadKind.Media) return item.Transfer;

        var streams = DownloadText.StreamsOf(item);
        if (streams.Length == 0) return null;
        // streams is not empty here, so MaxBy never returns null.
        return streams.FirstOrDefault(s => !s.Completed && s.Transfer.LiveSegments.Length > 0)?.Transfer
               ?? streams.FirstOrDefault(s => !s.Completed)?.Transfer
               ?? streams.MaxBy(s => s.Transfer.TotalBytes)!.Transfer;
    }

    private static bool IsSignInWall(DownloadItem item) =>
        item.ErrorReason is MediaErrorReason.SignInRequired or MediaErrorReason.BotCheck
            or MediaErrorReason.AccountRestricted or MediaErrorReason.NotAvailable
            or MediaErrorReason.AgeRestricted or MediaErrorReason.MembersOnly;

    // Whether a refused media download already has a cookies file to sign in with.
    private bool HasBrowserCookies(DownloadItem item)
    {
        var path = item.Status == DownloadStatus.Error && IsSignInWall(item)
            ? item.Media?.CookiesFile : null;
        if (path is not { Length: > 0 }) return false;

        // The file is probed at most every five seconds.
        var now = Environment.TickCount64;
        // The cache is keyed by path, compared without case, and expires after 5000 ms of
        // TickCount64.
        if (!string.Equals(_cookiesCheck.Path, path, StringComparison.OrdinalIgnoreCase)
            || now - _cookiesCheck.At > 5000)
            _cookiesCheck = (path, _services.FileExists(path), now);
        return _cookiesCheck.Found;
    }

    internal static ErrorRecovery RecoveryFor(DownloadItem item, bool browserCookiesOn, bool hasBrowserCookies = false)
    {
        // Sign-in is checked before ErrorKind, so a sign-in wall wins over any other recovery.
        if (item.Status != DownloadStatus.Error) return ErrorRecovery.None;
        // Signing in is offered unless browser cookies are on and already present.
        if (IsSignInWall(item) && (!browserCookiesOn || !hasBrowserCookies))
            return ErrorRecovery.BrowserSignIn;
        // The when clause covers all three kinds, so only whole-file downloads are offered a fresh
        // address.
        return item.ErrorKind switch
        {
            DownloadErrorKind.Redirected or DownloadErrorKind.Forbidden or DownloadErrorKind.WebPage
                when item.Kind == DownloadKind.File => ErrorRecovery.RefreshAddress,
            DownloadErrorKind.DiskFull => ErrorRecovery.OpenFolder,
            DownloadErrorKind.MissingComponent => ErrorRecovery.InstallComponents,
            _ => ErrorRecovery.None
        };
    }

    private static string? RecoveryMessage(DownloadItem item, ErrorRecovery recovery) => recovery switch
    {
        ErrorRecovery.RefreshAddress => Loc.Get(item.ErrorKind switch
        {
            DownloadErrorKind.Redirected => "S.Dl.Recovery.Moved",
            DownloadErrorKind.WebPage => "S.Dl.Recovery.WebPage",
            _ => "S.Dl.Recovery.Expired"
        }),
        ErrorRecovery.BrowserSignIn => Loc.Get(item.ErrorReason == MediaErrorReason.BotCheck
            ? "S.Dl.Recovery.BotCheck" : "S.Dl.Recovery.SignIn"),
        ErrorRecovery.OpenFolder => Loc.Get("S.Dl.Recovery.DiskFull"),
        ErrorRecovery.InstallComponents => Loc.Get("S.Dl.Recovery.Components"),
        _ => null
    };

    private async Task RecoverAsync()
    {
        // The item is captured once because polling may replace _item while this method awaits.
        var item = _item;
        if (item is null) return;
        switch (Recovery)
        {
            case ErrorRecovery.RefreshAddress:
                RefreshAddressRequested?.Invoke(this, EventArgs.Empty);
                break;
            case ErrorRecovery.BrowserSignIn:
                await UseBrowserSignInAsync(item);
                break;
            case ErrorRecovery.OpenFolder:
                _services.ShowInFolder(item.FullPath);
                break;
            case ErrorRecovery.InstallComponents:
                InstallComponentsRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
        Tick();
    }

    /// <summary>
    /// Turning cookies on is a setting the user has to own, so it is never switched
    /// on quietly; the offer is confirmed first and can be declined. The cookies the
    /// browser hands over are written to a file for the download, which then restarts.
    /// </summary>
    private async Task UseBrowserSignInAsync(DownloadItem item)
    {
        var settings = _services.Settings;

        if (!settings.Media.UseBrowserCookies)
        {
            if (!Interaction.ShowMessage(Loc.Get("S.Dl.SignIn.ConfirmTitle"), Loc.Get("S.Dl.SignIn.ConfirmMessage"),
                    MessageKind.Question, MessageButtons.OkCancel, confirmText: Loc.Get("S.Dl.SignIn.Confirm")).IsPositive)
                return;
            settings.Media.UseBrowserCookies = true;
            _services.SaveSettings();
        }

        // The cookies are asked for the page the media came from, if known.
        var pageUrl = item.Media?.PageUrl;
        var url = pageUrl is { Length: > 0 } ? pageUrl : item.Url;
        IReadOnlyList<NetscapeCookie>? cookies = null;
        SetSigningIn(true);
        try
        {
            // The linked source is cancelled by the timeout or by closing the window. The first
            // catch handles only the timeout; a cancellation from closing the window is not
            // handled here.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(CookieTimeout);
            cookies = await _services.GetBrowserCookiesAsync(url, timeout.Token);
        }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
        {
            Log.Info("The browser extension did not hand over the sign-in cookies in time");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("Asking the browser extension for sign-in cookies failed", ex);
        }
        finally { if (!IsDisposed) SetSigningIn(false); }
        // The window may have been closed while the browser was being asked.
        if (IsDisposed) return;

        // Media can be gone by now, and the cookies file would then have nothing to attach to.
        if (cookies is not { Count: > 0 } || item.Media is null)
        {
            Interaction.ShowMessage(Loc.Get("S.Dl.SignIn.NoCookiesTitle"), Loc.Get("S.Dl.SignIn.NoCookies"),
                MessageKind.Warning, MessageButtons.Ok);
            return;
        }

        string file;
        // The file is written off the calling thread. Only I/O and access failures are reported to
        // the user.
        try { file = await Task.Run(() => _services.WriteCookiesFile(cookies)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Writing the sign-in cookies for a media download failed", ex);
            Interaction.ShowMessage(Loc.Get("S.Dl.SignIn.NoCookiesTitle"),
                Loc.Format("S.Dl.SignIn.SaveFailed", DownloadText.Error(ex)),
                MessageKind.Error, MessageButtons.Ok);
            return;
        }

        // The window can close and the download can start while the file is being
        // written; in either case the credentials must not be left behind.
        if (IsDisposed || _services.Find(_id) is not { } current || current.Media is null || current.IsActive)
        {
            // The new file is not attached, so it is removed at once.
            _services.DeleteCookiesFile(file);
            return;
        }

        // The old path is read before it is replaced, so the file it names can be deleted
        // afterwards.
        var old = current.Media.CookiesFile;
        _services.SetMediaCookies(_id, file);
        // A replaced cookies file is removed.
        if (!string.IsNullOrEmpty(old) && !string.Equals(old, file, StringComparison.OrdinalIgnoreCase))
            _services.DeleteCookiesFile(old);
        // The download restarts so that it uses the new cookies.
        _services.Start(_id);
    }

    private void SetSigningIn(bool value)
    {
        _signingIn = value;
        Raise(nameof(RecoveryText));
        RecoveryCommand.RaiseCanExecuteChanged();
    }

    private void PauseOrResume()
    {
        if (_item is null) return;
        if (CanPause) _services.Pause(_id);
        else if (CanResume) _services.Start(_id);
        Tick();
    }

    private void CancelDownload()
    {
        // Closing the window only pauses a running or queued download; it is not removed.
        if (_item is not null && CanPause) _services.Pause(_id);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnLanguageChanged()
    {
        // Otherwise the power choice built here silently reverts to "Do nothing".
        var action = _selectedPowerOption.Action;
        // Rebuilt so that the option labels follow the new language.
        _powerOptions = BuildPowerOptions();
        _selectedPowerOption = _powerOptions.FirstOrDefault(o => o.Action == action) ?? _powerOptions[0];
        // Clears the idle cache so that the next pass rewrites the localized segment summary.
        _idleSegmentsOf = null;
        Tick();
        foreach (var row in Connections) row.Refresh();
        base.OnLanguageChanged();
    }

    protected override void OnDisposed()
    {
        // A limit that never committed must not reconfigure the transfer any more.
        _limitCts?.Cancel();
        _lifetime.Cancel();
        // Pairs with the Hold in the constructor.
        _completion.Release(_id);
    }
}
