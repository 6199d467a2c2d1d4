/*
 * A design-time download row that holds status, progress, speed, remaining time, total size and
 * segment snapshots in private fields. Most text properties are computed on every read from those
 * fields and the localization helpers, so nothing caches a formatted string. Three paths change
 * state: the Status setter, SetLive for progress and speed, and SetSegments for connection data.
 * Each one then raises change notifications for the properties that depend on what it changed.
 */
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Design;

/// <summary>A fake row for the design-time data context — the XAML designer side
/// reads only the public properties defined here, without running the engine.
/// It exposes segments too, which the connections table reads.</summary>
public sealed class DesignDownloadRow : DesignObservable, IDownloadRow
{
    private DownloadStatus _status;
    private double _progress;
    private double _speed;
    private double _eta;
    private long _total;
    /// <summary>
    /// Incremented on every SetSegments call, so SegmentsRevision changes even when the same array
    /// instance is passed in again.
    /// </summary>
    private int _revision;
    private SegmentSnapshot[] _segments = Array.Empty<SegmentSnapshot>();

    public DesignDownloadRow(string fileName, long totalBytes, DownloadStatus status, double progress)
    {
        FileName = fileName;
        _total = totalBytes;
        _status = status;
        // A completed row always starts at full progress, whatever the argument; for example
        // (Completed, 0.4) stores 1.
        _progress = status == DownloadStatus.Completed ? 1 : progress;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string FileName { get; init; }
    public string Url { get; init; } = "";
    public string SaveDirectory { get; init; } = "";
    public bool IsMedia { get; init; }
    public string Description { get; init; } = "";
    public string CategoryKey { get; init; } = "General";
    public bool ResumeSupported { get; init; } = true;
    public int MaxConnections { get; init; } = 8;
    public DesignQueueItem? Queue { get; set; }
    public DateTime? LastTry { get; init; }

    public double ProcessingProgress { get; set; } = -1;

    /// <summary>Speed history for the speed card.</summary>
    public SpeedHistory SpeedHistory { get; } = new(60);

    /// <summary>
    /// Without a queue, the icon falls back to All, the name to an empty string and IsQueued is
    /// false.
    /// </summary>
    public CategoryIconKind QueueIcon => Queue?.IconKind ?? CategoryIconKind.All;
    public bool IsQueued => Queue is not null;
    public string QueueName => Queue?.Name ?? "";

    public DownloadStatus Status
    {
        get => _status;
        set
        {
            // Assigning the current status again returns here, so progress, speed and eta are not
            // reset and no refresh is raised.
            if (!Set(ref _status, value)) return;
            if (value == DownloadStatus.Completed) _progress = 1;
            // Every status except Downloading and Merging clears the speed to 0 and the remaining
            // time to -1, so a row that leaves a transfer keeps no stale rate. Connecting clears
            // them too.
            if (value is not (DownloadStatus.Downloading or DownloadStatus.Merging))
            {
                _speed = 0;
                _eta = -1;
            }
            // Status feeds nearly every text and state property, so all notifications are
            // re-raised rather than a chosen list.
            RefreshTexts();
        }
    }

    public double Progress => _progress;
    public double Speed => _speed;
    public double EtaSeconds => _eta;
    public long TotalBytes => _total;
    public bool IsActive => _status is DownloadStatus.Downloading or DownloadStatus.Connecting or DownloadStatus.Merging;
    /// <summary>
    /// Connecting counts as active but cannot be started, while Completed and Merging can do
    /// neither.
    /// </summary>
    public bool CanStart => _status is DownloadStatus.None or DownloadStatus.Queued or DownloadStatus.Paused or DownloadStatus.Failed;
    /// <summary>
    /// Any status not listed, such as None or Queued, is drawn with the queued visual.
    /// </summary>
    public ProgressVisualState ProgressState => _status switch
    {
        DownloadStatus.Downloading => ProgressVisualState.Downloading,
        DownloadStatus.Paused => ProgressVisualState.Paused,
        DownloadStatus.Failed => ProgressVisualState.Error,
        DownloadStatus.Completed => ProgressVisualState.Completed,
        DownloadStatus.Merging => ProgressVisualState.Processing,
        DownloadStatus.Connecting => ProgressVisualState.Connecting,
        _ => ProgressVisualState.Queued
    };
    public string SizeText => Localization.Loc.Bytes(_total);

    public string StatusText => _status switch
    {
        DownloadStatus.Downloading => Localization.Loc.Percent(_progress),
        DownloadStatus.Completed => Localization.Loc.Get("S.Status.Complete"),
        DownloadStatus.Paused => _progress > 0 ? Localization.Loc.Format("S.Status.PausedAt", Localization.Loc.PercentText(_progress)) : Localization.Loc.Get("S.Status.Paused"),
        DownloadStatus.Failed => Localization.Loc.Get("S.Status.Error"),
        DownloadStatus.Queued => Localization.Loc.Get("S.Status.Queued"),
        DownloadStatus.Connecting => Localization.Loc.Get("S.Status.Connecting"),
        DownloadStatus.Merging => Localization.Loc.Get("S.Status.Merging"),
        _ => Localization.Loc.Get("S.Status.NotStarted")
    };

    /// <summary>
    /// Null unless the row has failed and an error key was given; StatusDetail then falls back to
    /// the generic error text.
    /// </summary>
    public string? ErrorText => _status == DownloadStatus.Failed && ErrorKey is not null ? Localization.Loc.Get(ErrorKey) : null;
    public string TimeLeftText => _status == DownloadStatus.Downloading ? Localization.Loc.Duration(_eta) : "";
    public string TransferRateText => _status == DownloadStatus.Downloading ? Localization.Loc.Speed(_speed) : "";
    public string LastTryText => LastTry is { } moment ? Localization.Loc.DateTime(moment) : "";

    /// <summary>Resource key of the error text shown for a failed row.</summary>
    public string? ErrorKey { get; init; }

    /// <summary>The key of the short status message — left null it
    /// is synthesized from the state.</summary>
    public string? DetailKey { get; set; }

    // ---------- Detail panel ----------

    public string StatusDetail => DetailKey is not null ? Localization.Loc.Get(DetailKey) : _status switch
    {
        DownloadStatus.Downloading => Localization.Loc.Get("S.Detail.Receiving"),
        DownloadStatus.Connecting => Localization.Loc.Get("S.Detail.Connecting"),
        DownloadStatus.Merging => Localization.Loc.Get("S.Detail.Merging"),
        DownloadStatus.Completed => Localization.Loc.Get("S.Detail.Completed"),
        DownloadStatus.Paused => Localization.Loc.Get("S.Detail.Paused"),
        DownloadStatus.Failed => ErrorText ?? Localization.Loc.Get("S.Status.Error"),
        DownloadStatus.Queued => Queue is not null ? Localization.Loc.Format("S.Detail.WaitingInQueue", Queue.Name) : Localization.Loc.Get("S.Status.Queued"),
        _ => Localization.Loc.Get("S.Detail.NotStarted")
    };

    /// <summary>
    /// Downloaded bytes are total × progress truncated to a long; for example 1000 × 0.255 gives
    /// 255. The percent is shown only when the total is positive.
    /// </summary>
    public string DownloadedText => _total > 0
        ? Localization.Loc.Format("S.Details.DownloadedValue", Localization.Loc.Bytes((long)(_total * _progress)), Localization.Loc.PercentText(_progress))
        : Localization.Loc.Bytes((long)(_total * _progress));

    public string ResumeText => Localization.Loc.Get(ResumeSupported ? "S.Common.Yes" : "S.Common.No");

    /// <summary>
    /// Counts the active segments against MaxConnections, for example "3 of 8" in the localized
    /// format. It is empty outside Connecting and Downloading.
    /// </summary>
    public string ConnectionsText => _status is DownloadStatus.Connecting or DownloadStatus.Downloading
        ? Localization.Loc.Format("S.Details.ConnectionsValue", _segments.Count(s => s.Active), MaxConnections)
        : "";

    public string SpeedCardTitle => _status is DownloadStatus.Connecting or DownloadStatus.Downloading ? Localization.Loc.Get("S.Details.Speed") : "";
    public string SpeedCardValue => TransferRateText;
    public string SpeedCardNote => _status switch
    {
        DownloadStatus.Connecting or DownloadStatus.Downloading => "",
        DownloadStatus.Completed => Localization.Loc.Get("S.Detail.Completed"),
        DownloadStatus.Merging => Localization.Loc.Get("S.Status.Merging"),
        _ => Localization.Loc.Get("S.Shell.Card.Idle")
    };

    public IReadOnlyList<SegmentSnapshot> Segments => _segments;
    public int SegmentsRevision => _revision;

    /// <summary>
    /// A new array is built on every read, with rows numbered from 1. A segment shows Receiving
    /// while active and Complete once its end is known and the downloaded bytes cover the inclusive
    /// range End − Start + 1; for example Start 0 and End 999 need 1000 bytes. Otherwise it shows
    /// Idle.
    /// </summary>
    public IReadOnlyList<IConnectionRow> Connections => _segments
        .Select((s, i) => (IConnectionRow)new DesignConnectionRow(
            i + 1,
            Localization.Loc.Bytes(s.Downloaded),
            s.Active
                ? Localization.Loc.Get("S.Detail.Receiving")
                : s.End >= 0 && s.Downloaded >= s.End - s.Start + 1 ? Localization.Loc.Get("S.Status.Complete") : Localization.Loc.Get("S.Detail.Idle"),
            s.Active))
        .ToArray();

    /// <summary>Sets progress and speed and derives the remaining time.</summary>
    public void SetLive(double progress, double speed)
    {
        // Out-of-range input is tolerated: progress is clamped to 0..1 and a negative speed
        // becomes 0.
        _progress = Math.Clamp(progress, 0.0, 1.0);
        _speed = Math.Max(0.0, speed);
        // Remaining time is the remaining bytes divided by speed; for example 1,000,000 × (1 −
        // 0.25) / 50,000 = 15 seconds. It is -1 when the speed or the total is zero.
        _eta = _speed > 0 && _total > 0 ? _total * (1 - _progress) / _speed : -1;
        // Only the progress-driven properties are raised here; status-driven ones change only
        // through the Status setter.
        RefreshLive();
    }

    public void SetSegments(SegmentSnapshot[] segments)
    {
        // The caller's array is kept by reference, so later edits to it show up here without a
        // notification until SetSegments is called again.
        _segments = segments;
        _revision++;
        Raise(nameof(Segments));
        Raise(nameof(SegmentsRevision));
        Raise(nameof(Connections));
        Raise(nameof(ConnectionsText));
    }

    public void RefreshTexts() => RaiseAll();

    /// <summary>
    /// Covers the properties that read progress, speed or eta; segment-based properties are raised
    /// by SetSegments instead.
    /// </summary>
    private void RefreshLive()
    {
        Raise(nameof(Progress));
        Raise(nameof(StatusText));
        Raise(nameof(TimeLeftText));
        Raise(nameof(TransferRateText));
        Raise(nameof(SpeedCardValue));
        Raise(nameof(DownloadedText));
    }
}
