/*
 * Mirrors one DownloadItem as a bindable row. It caches every displayed string and raises a change
 * notification only when a rendered value actually differs. RefreshAll re-reads the whole item and
 * its queue. RefreshLive is the frequent path: it compares against the _shown* fields so unchanged
 * values skip formatting, and it reports whether progress, size, speed or ETA moved.
 * RefreshDetails builds the segment map and connection rows, and SampleSpeed feeds the speed
 * history. The _run* fields record when and at how many bytes a run was first seen and when it
 * ended, and the speed card turns these into an average.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Main;

// الخلية: انعكاس حي للنموذج DownloadItem. ليست كائناً خاماً داخل مجموعة مراقبة.
public sealed class DownloadRowViewModel : Observable, IDownloadRow
{
    /// <summary>
    /// Every displayed value is read from this model on each refresh; the row only reads it.
    /// </summary>
    public DownloadItem Item { get; }

    public Guid Id => Item.Id;

    internal int Order { get; set; }

    /// <summary>
    /// Falls back to "General" whenever the item's category is null or whitespace (see RefreshAll).
    /// </summary>
    public string CategoryKey { get; private set; } = "General";

    /// <summary>
    /// Progress changes smaller than this do not raise Progress. For example, 0.4210 to 0.4213 is
    /// skipped, but 0.4210 to 0.4216 raises.
    /// </summary>
    const double ProgressEpsilon = 0.0005;

    readonly IRowContext _context;

    public CategoryIconKind QueueIcon => _queueIcon;

    public bool IsQueued => _isQueued;

    public bool IsActive => DownloadTexts.IsLive(_status);

    /// <summary>
    /// True for idle, queued, paused and error, so a failed or paused item can be started again
    /// from the row.
    /// </summary>
    public bool CanStart => _status is DownloadStatus.Idle or DownloadStatus.Queued
        or DownloadStatus.Paused or DownloadStatus.Error;

    /// <summary>ما يملك الصف أن "يوقف" (حي أو في الطابور).</summary>
    public bool CanStop => IsActive || _status == DownloadStatus.Queued;

    public long DownloadedBytes { get; private set; }

    public string FileName => _fileName;
    public bool IsMedia => _isMedia;

    public string QueueId { get; private set; }

    public string QueueName => _queueName;

    public string SizeText => _sizeText;

    public long SizeBytes => _totalBytes;

    public DownloadStatus Status => _status;

    public string StatusText => _statusText;

    public string ErrorText => _errorText;

    public double Progress => _progress;

    public ProgressVisualState ProgressState => _progressState;

    /// <summary>"12 د"، فارغ حين يكون الزمن المتبقي مجهولاً.</summary>
    public string TimeLeftText => _timeLeft;

    /// <summary>"1.2 م.ب/ث"، فارغة عند السرعة صفر۔</summary>
    public string TransferRateText => _rate;

    public string LastTryText => _lastTry;

    public string Description => _description;

    public string Url => _url;

    public string SaveDirectory => _saveDirectory;

    public string StatusDetail => _statusDetail;

    /// <summary>"7 م.ب (42٪)"، أو "7 م.ب" إن كان المجموع مجهولاً۔</summary>
    public string DownloadedText => _downloadedText;

    public string ResumeText => _resumeText;

    /// <summary>المستعمل/الحد۔</summary>
    public string ConnectionsText => _connectionsText;

    /// <summary>
    /// The segment-map total, which can differ from SizeBytes: for media, CurrentSegments takes it
    /// from the active stream rather than the item.
    /// </summary>
    public long TotalBytes => _mapTotal;

    public IReadOnlyList<SegmentSnapshot> Segments => _segments;

    /// <summary>يتقدم مع كل إعادة بناء للخريطة</summary>
    public int SegmentsRevision => _segmentsRevision;

    /// <summary>
    /// تاريخ السرعة (آخر 60 عيّنة)۔ يُؤخذ من
    /// <see cref="SampleSpeed"/> وحدها، لا من الإطار الحي۔
    /// </summary>
    public SpeedHistory SpeedHistory => speedHistory ??= new SpeedHistory(60);

    /// <summary>
    /// Row objects are reused by index across refreshes and are replaced only when the segment
    /// count changes (UpdateConnections).
    /// </summary>
    ConnectionRowViewModel[] connections = [];
    public IReadOnlyList<IConnectionRow> Connections => connections;

    // بطاقة السرعة: عنوان وقيمة وملاحظة، تُكتب معاً من نقطة واحدة (UpdateSpeedCard)۔

    public string SpeedCardTitle => _cardTitle;

    public string SpeedCardValue => _cardValue;

    public string SpeedCardNote => _cardNote;

    public double Speed { get; private set; }

    public double EtaSeconds { get; private set; } = -1;

    public DateTime? LastTryAt { get; private set; }

    /// <summary>
    /// A value of -1 marks size or map total as not yet known; _shownEtaSecond starts at
    /// long.MinValue so the first comparison always differs.
    /// </summary>
    long _totalBytes = -1, _mapTotal = -1, _shownEtaSecond = long.MinValue;
    /// <summary>
    /// The _shown* fields hold what was last rendered, so RefreshLive can skip re-formatting
    /// detail, connection and resume text when inputs are unchanged.
    /// </summary>
    ValueTuple<bool, bool> _shownResume;
    int _shownConnections = -1, _shownMaxConnections = -1;
    DownloadStatus _shownDetailStatus = (DownloadStatus)(-1);
    string _shownRawDetail;
    long _shownProcessingPermille = -1;
    IReadOnlyList<SegmentSnapshot> _segments = [];

    string _fileName = "";
    bool _isMedia;
    CategoryIconKind _queueIcon;
    bool _isQueued;
    string _sizeText = "";
    string _statusText = "";
    string _errorText;
    double _progress;
    ProgressVisualState _progressState;
    string _timeLeft = "", _rate = "", _lastTry = "";
    string _description = "", _url = "", _saveDirectory = "", _statusDetail = "", _downloadedText = "", _resumeText = "", _connectionsText = "", _queueName = "";
    /// <summary>
    /// The LiveSegments array last used for the map; RefreshDetails compares it by reference.
    /// </summary>
    object _segmentSource;
    int _segmentsRevision;
    DownloadStatus _status;

    string _cardTitle = "", _cardValue = "", _cardNote = "";
    DownloadStatus _cardStatus = (DownloadStatus)(-1);

    SpeedHistory speedHistory;
    /// <summary>
    /// Baseline of the current run: the time and byte count when Connecting or Downloading was
    /// first seen for the attempt identified by _runAttempt.
    /// </summary>
    DateTime? _runSeenAt;
    long _runSeenBytes;
    DateTime? _runAttempt;

    /// <summary>
    /// Time and bytes when that run left a running state; cleared again when it re-enters one.
    /// </summary>
    DateTime? _runEndedAt;
    long _runEndedBytes;

    /// <summary>
    /// RefreshAll ends in a forced RefreshLive, so every cached text is filled before the row is
    /// bound.
    /// </summary>
    internal DownloadRowViewModel(DownloadItem item, IRowContext context, int order)
    {
        Item = item;
        _context = context;
        Order = order;
        RefreshAll();
    }

    internal void RefreshAll()
    {
        var item = Item;
        SetText(ref _fileName, DisplayName(item), nameof(FileName));
        Set(ref _isMedia, item.Kind == DownloadKind.Media, nameof(IsMedia));
        SetText(ref _url, item.Url ?? "", nameof(Url));
        SetText(ref _saveDirectory, item.SaveDirectory ?? "", nameof(SaveDirectory));
        SetText(ref _description, item.Description?.Trim() ?? "", nameof(Description));
        CategoryKey = string.IsNullOrWhiteSpace(item.Category) ? "General" : item.Category;
        LastTryAt = item.LastTryAt;
        SetText(ref _lastTry, item.LastTryAt is { } lastTry ? Loc.DateTime(lastTry) : "", nameof(LastTryText));
        RefreshQueue();
        var previous = _status;
        // The progress state is also re-derived when status is unchanged but the state has drifted
        // from what the status implies.
        if (Set(ref _status, item.Status, nameof(Status)) || _progressState != DownloadTexts.ProgressStateOf(_status))
            Set(ref _progressState, DownloadTexts.ProgressStateOf(_status), nameof(ProgressState));
        // _status is already updated here, so the RefreshLive call below sees no transition and
        // does not record the run end a second time.
        NoteRunEnd(previous, _status, Math.Max(0, item.CurrentDownloaded));
        RefreshLive(true);
    }

    internal void RefreshQueue()
    {
        // An empty queue id is normalised to null. The row counts as queued only if the context
        // also returns a name, so an id with no known queue shows as not queued.
        QueueId = string.IsNullOrEmpty(Item.QueueId) ? null : Item.QueueId;
        var name = _context.QueueName(QueueId);
        var queued = QueueId != null && name != null;
        Set(ref _isQueued, queued, nameof(IsQueued));
        Set(ref _queueIcon, queued ? QueueItemViewModel.IconFor(QueueId) : default(CategoryIconKind), nameof(QueueIcon));
        SetText(ref _queueName, name ?? "", nameof(QueueName));
    }

    /// <summary>
    /// Returns true when forced, when the total changes, when speed or ETA moves by more than 0.5,
    /// or when Progress was raised. For example, speed going from 1000.2 to 1000.6 alone returns
    /// false.
    /// </summary>
    internal bool RefreshLive(bool force = false)
    {
        var item = Item;
        var status = item.Status;
        // A status transition marks the run end and forces every text below to re-render.
        if (status != _status)
        {
            NoteRunEnd(_status, status, Math.Max(0, item.CurrentDownloaded));
            Set(ref _status, status, nameof(Status));
            Set(ref _progressState, DownloadTexts.ProgressStateOf(status), nameof(ProgressState));
            force = true;
        }

        var live = DownloadTexts.IsLive(status);
        var total = item.TotalBytes;
        var downloaded = Math.Max(0, item.CurrentDownloaded);
        // While processing with a known fraction, progress shows that fraction clamped to 0..1;
        // Completed is pinned to 1; any other status uses the item's transfer progress.
        var progress = status switch
        {
            DownloadStatus.Processing when item.ProcessingProgress >= 0 => Math.Clamp(item.ProcessingProgress, 0d, 1d),
            DownloadStatus.Completed => 1d,
            _ => item.Progress,
        };
        // Speed and ETA only count while Downloading; otherwise they become 0 and -1, so rate and
        // time-left texts clear.
        var speed = status == DownloadStatus.Downloading ? Math.Max(0d, item.Speed) : 0d;
        var eta = status == DownloadStatus.Downloading ? item.EtaSeconds : -1d;
        var changed = force || total != _totalBytes || Math.Abs(speed - Speed) > 0.5 || Math.Abs(eta - EtaSeconds) > 0.5;
        Speed = speed;
        EtaSeconds = eta;
        DownloadedBytes = downloaded;

        if (force || total != _totalBytes)
        {
            _totalBytes = total;
            SetText(ref _sizeText, total > 0 ? Format.Bytes(total) : "", nameof(SizeText));
        }

        // The last clause makes reaching 1 always raise, even from 0.9998, where the step is below
        // the epsilon.
        if (force || Math.Abs(progress - _progress) >= ProgressEpsilon || (progress >= 1 && _progress < 1))
        {
            _progress = progress;
            Raise(nameof(Progress));
            changed = true;
        }

        // This uses the item's raw Progress, not the processing-adjusted value computed above.
        SetText(ref _statusText, DownloadTexts.StatusText(item, item.Progress, downloaded), nameof(StatusText));

        // ETA is compared in whole seconds, so 12.3 and 12.4 both round to 12 and do not re-format
        // the text.
        var etaSecond = eta >= 0 ? (long)Math.Round(eta) : -1;
        if (force || etaSecond != _shownEtaSecond)
        {
            _shownEtaSecond = etaSecond;
            SetText(ref _timeLeft, eta >= 0 ? Loc.Duration(eta) : "", nameof(TimeLeftText));
        }

        SetText(ref _rate, speed > 0 ? Format.Speed(speed) : "", nameof(TransferRateText));
        SetText(ref _downloadedText, total > 0
            ? Loc.Format("S.Details.DownloadedValue", Format.Bytes(downloaded), Format.Percent(item.Progress))
            : Format.Bytes(downloaded), nameof(DownloadedText));

        var connecting = status is DownloadStatus.Connecting or DownloadStatus.Downloading;
        // The limit falls back to the context default when the item's count is 0 or less. The used
        // count is -1 outside Connecting and Downloading, and the text is empty then.
        var maxConnections = item.Connections > 0 ? item.Connections : _context.DefaultConnections;
        var usedConnections = connecting ? Math.Max(0, item.ActiveConnections) : -1;
        if (force || usedConnections != _shownConnections || maxConnections != _shownMaxConnections)
        {
            _shownConnections = usedConnections;
            _shownMaxConnections = maxConnections;
            SetText(ref _connectionsText, connecting
                ? Loc.Format("S.Details.ConnectionsValue", usedConnections, maxConnections)
                : "", nameof(ConnectionsText));
        }

        var rawDetail = item.StatusDetail;
        // Processing progress is quantised to permille (0.4213 becomes 421), so the detail
        // re-renders at most once per 0.1%.
        var processingPermille = status == DownloadStatus.Processing && item.ProcessingProgress >= 0
            ? (long)Math.Round(Math.Clamp(item.ProcessingProgress, 0d, 1d) * 1000)
            : -1;
        // The raw detail is compared by reference, so a new string instance with equal text still
        // re-renders.
        var detailChanged = force || status != _shownDetailStatus || !ReferenceEquals(rawDetail, _shownRawDetail)
            || processingPermille != _shownProcessingPermille;
        if (detailChanged)
        {
            _shownDetailStatus = status;
            _shownRawDetail = rawDetail;
            _shownProcessingPermille = processingPermille;
            // The queue name is passed only when non-empty, otherwise null.
            SetText(ref _statusDetail, DownloadTexts.StatusDetail(item, _queueName.Length > 0 ? _queueName : null), nameof(StatusDetail));
        }

        TrackRun(item, status, downloaded);

        // The card is rebuilt on any status or detail change and, while connecting or downloading,
        // whenever its value lags behind the current rate text.
        if (force || detailChanged || status != _cardStatus
            || (connecting && !string.Equals(_cardValue, _rate, StringComparison.Ordinal)))
            UpdateSpeedCard(item, status);

        // Error text is recomputed while in Error and also while a previous error is still shown,
        // so leaving Error lets the text be replaced.
        if (force || status == DownloadStatus.Error || _errorText != null)
        {
            var error = DownloadTexts.ErrorText(item);
            if (!string.Equals(error, _errorText, StringComparison.Ordinal))
            {
                _errorText = error;
                Raise(nameof(ErrorText));
            }
        }

        // The pair is whether resume is supported and whether the transfer total is known; outside
        // a forced refresh it is only re-checked while live.
        var resume = (item.Transfer.ResumeSupported, item.Transfer.TotalBytes >= 0);
        if (force || (live && resume != _shownResume))
        {
            _shownResume = resume;
            SetText(ref _resumeText, ResumeTextOf(item), nameof(ResumeText));
        }

        return changed;
    }

    /// <summary>
    /// Records the run baseline once per attempt. A new LastTryAt counts as a new attempt and
    /// resets the start time and starting bytes.
    /// </summary>
    void TrackRun(DownloadItem item, DownloadStatus status, long downloaded)
    {
        if (status is not (DownloadStatus.Connecting or DownloadStatus.Downloading)) return;
        if (_runSeenAt.HasValue && _runAttempt == item.LastTryAt) return;
        _runSeenAt = _context.UtcNow;
        _runSeenBytes = downloaded;
        _runAttempt = item.LastTryAt;
    }

    /// <summary>
    /// Entering a running state clears any end mark. Leaving one stamps the end only if the run had
    /// a recorded baseline.
    /// </summary>
    void NoteRunEnd(DownloadStatus from, DownloadStatus to, long downloaded)
    {
        var wasRunning = from is DownloadStatus.Connecting or DownloadStatus.Downloading;
        if (to is DownloadStatus.Connecting or DownloadStatus.Downloading)
        {
            _runEndedAt = null;
            return;
        }
        if (!wasRunning || !_runSeenAt.HasValue) return;
        _runEndedAt = _context.UtcNow;
        _runEndedBytes = downloaded;
    }

    void UpdateSpeedCard(DownloadItem item, DownloadStatus status)
    {
        _cardStatus = status;
        string title, value, note;
        switch (status)
        {
            // With no rate and no positive speed sample yet, the card shows only a connecting note
            // instead of an empty speed.
            case DownloadStatus.Connecting when _rate.Length == 0 && (speedHistory is null || speedHistory.Max <= 0):
                (title, value, note) = ("", "", Loc.Get("S.Detail.Connecting"));
                break;
            case DownloadStatus.Connecting:
            case DownloadStatus.Downloading:
                (title, value, note) = (Loc.Get("S.Details.Speed"), _rate, "");
                break;
            case DownloadStatus.Processing when item.ProcessingProgress >= 0:
                (title, value, note) = (Loc.Get(DownloadTexts.ProcessingStatusKey(item)),
                    Loc.Percent(Math.Clamp(item.ProcessingProgress, 0d, 1d)), "");
                break;
            case DownloadStatus.Processing:
                (title, value, note) = ("", "", Loc.Get(DownloadTexts.ProcessingStatusKey(item)));
                break;
            case DownloadStatus.Completed:
                (title, value, note) = CompletedCard(item);
                break;
            default:
                (title, value, note) = IdleCard(item, status);
                break;
        }
        SetText(ref _cardTitle, title, nameof(SpeedCardTitle));
        SetText(ref _cardValue, value, nameof(SpeedCardValue));
        SetText(ref _cardNote, note, nameof(SpeedCardNote));
    }

    (string, string, string) IdleCard(DownloadItem item, DownloadStatus status)
    {
        if (WatchedRunAverage(item) is { } average && speedHistory is { Max: > 0 })
            return (Loc.Get("S.Shell.Card.Average"), Format.Speed(average), "");

        var lastTry = item.LastTryAt is { } triedAt
            ? Loc.Format("S.Shell.Card.LastTry", Loc.DateTime(triedAt))
            : Loc.Get("S.Shell.Card.NotStarted");

        if (status == DownloadStatus.Queued && _context.QueuePosition(this) is { } position)
            return (Loc.Get("S.Shell.Card.QueuePosition"),
                Loc.Format("S.Shell.Card.QueuePositionValue", position.Item1, position.Item2), lastTry);

        var total = item.TotalBytes;
        var downloaded = Math.Max(0, item.CurrentDownloaded);
        if (total > 0 && downloaded < total)
            return (Loc.Get("S.Shell.Card.Remaining"), Format.Bytes(total - downloaded), lastTry);

        return ("", "", Loc.Get("S.Shell.Card.Idle"));
    }

    /// <summary>
    /// Needs a start and an end for the same attempt. For example, seen at 10 MB and ended at 70 MB
    /// 30 s later gives 2 MB/s. Spans under 1 s (the negated test also catches NaN) or no byte gain
    /// give null.
    /// </summary>
    double? WatchedRunAverage(DownloadItem item)
    {
        if (_runSeenAt is not { } seenAt || _runEndedAt is not { } endedAt || _runAttempt != item.LastTryAt)
            return null;
        var seconds = (endedAt - seenAt).TotalSeconds;
        var bytes = _runEndedBytes - _runSeenBytes;
        if (!(seconds >= 1) || bytes <= 0) return null;
        return bytes / seconds;
    }

    /// <summary>
    /// Re-runs the card with the cached status, without polling the item.
    /// </summary>
    internal void RefreshSpeedCard() => UpdateSpeedCard(Item, _status);

    (string, string, string) CompletedCard(DownloadItem item)
    {
        var title = Loc.Get("S.Shell.Card.Average");
        var completed = item.CompletedAt is { } completedAt
            ? Loc.Format("S.Shell.Card.CompletedAt", Loc.DateTime(completedAt))
            : Loc.Get("S.Detail.Completed");

        if (_runSeenAt is not { } seenAt || _runAttempt != item.LastTryAt)
            return ("", "", completed);

        var end = item.CompletedAt is { } finishedAt ? Utc(finishedAt) : _context.UtcNow;
        var seconds = (end - seenAt).TotalSeconds;
        var bytes = (item.TotalBytes > 0 ? item.TotalBytes : item.CurrentDownloaded) - _runSeenBytes;
        if (seconds < 1 || bytes <= 0)
            return ("", "", completed);

        var average = Format.Speed(bytes / seconds);
        if (_runSeenBytes == 0 && item.LastTryAt is { } startedAt && end > Utc(startedAt))
            return (title, average, Loc.Format("S.Shell.Card.FinishedIn", Loc.Duration((end - Utc(startedAt)).TotalSeconds)));

        return (title, average, completed);
    }

    /// <summary>
    /// Local times are converted; Unspecified and Utc values are used as they are.
    /// </summary>
    static DateTime Utc(DateTime value) =>
        value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;

    /// <summary>
    /// The map is rebuilt when the live array instance changes, when the total changes, or whenever
    /// the source is null (non-live maps are new arrays each call). Connection rows update on every
    /// call.
    /// </summary>
    internal void RefreshDetails()
    {
        var (source, total, segments) = CurrentSegments(Item);
        if (source != _segmentSource || source == null || total != _mapTotal)
        {
            _segmentSource = source;
            if (total != _mapTotal)
            {
                _mapTotal = total;
                Raise(nameof(TotalBytes));
            }
            _segments = segments;
            _segmentsRevision++;
            Raise(nameof(Segments));
            Raise(nameof(SegmentsRevision));
        }
        UpdateConnections(segments);
    }

    /// <summary>
    /// Non-downloading states add a 0 sample, so idle periods appear in the history.
    /// </summary>
    internal void SampleSpeed()
    {
        var item = Item;
        SpeedHistory.Add(item.Status == DownloadStatus.Downloading ? Math.Max(0d, item.Speed) : 0d);
    }

    /// <summary>
    /// Re-reads everything, then raises every property so bindings that depend on localized text
    /// pick it up.
    /// </summary>
    internal void RefreshTexts()
    {
        RefreshAll();
        UpdateConnections(_segments);
        RaiseAll();
    }

    /// <summary>
    /// On resize, existing rows keep their index and new rows are numbered from 1; Connections is
    /// raised only then.
    /// </summary>
    void UpdateConnections(IReadOnlyList<SegmentSnapshot> segments)
    {
        if (segments.Count != connections.Length)
        {
            var rows = new ConnectionRowViewModel[segments.Count];
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i] = i < connections.Length ? connections[i] : new ConnectionRowViewModel(i + 1);
                rows[i].Update(segments[i]);
            }
            connections = rows;
            Raise(nameof(Connections));
            return;
        }
        for (var i = 0; i < segments.Count; i++)
            connections[i].Update(segments[i]);
    }

    static ValueTuple<object, long, IReadOnlyList<SegmentSnapshot>> CurrentSegments(DownloadItem item)
    {
        var transfer = item.Transfer;
        var total = item.TotalBytes;
        if (item.Kind == DownloadKind.Media && item.Media is { } request
            && request.Streams is { Count: > 0 })
        {
            // For media, this picks the first unfinished stream with live segments, or else the
            // largest unfinished stream; it is used only if its total is positive.
            var active = request.Streams.FirstOrDefault(s => s.Transfer.LiveSegments.Length > 0 && !s.Completed)
                ?? request.Streams.Where(s => !s.Completed).OrderByDescending(s => s.Transfer.TotalBytes).FirstOrDefault();
            if (active is not null && active.Transfer.TotalBytes > 0) (transfer, total) = (active.Transfer, active.Transfer.TotalBytes);
        }
        var live = transfer.LiveSegments;
        // The live array is returned as both source and map, so RefreshDetails can detect a new
        // array by reference.
        if (live.Length > 0 && DownloadTexts.IsLive(item.Status)) return (live, total, live);
        // A completed item is drawn as one full segment covering bytes 0 to Total-1.
        if (item.Status == DownloadStatus.Completed && item.TotalBytes > 0)
            return (null, item.TotalBytes,
                new[] { new SegmentSnapshot(0, item.TotalBytes - 1, item.TotalBytes, false, 0) });
        var saved = transfer.Snapshot();
        if (saved.Length > 0 && total > 0)
        {
            // Saved segments are copied as inactive with zero speed, so a paused map shows
            // progress without animation.
            var ghost = new SegmentSnapshot[saved.Length];
            for (var i = 0; i < saved.Length; i++)
                ghost[i] = new SegmentSnapshot(saved[i].Start, saved[i].End, saved[i].Downloaded, false, 0);
            return (null, total, ghost);
        }
        // With no segment data, a single bar is drawn from the downloaded count, capped at the
        // total.
        if (total > 0 && item.CurrentDownloaded > 0)
        {
            return (null, total, new[]
            {
                new SegmentSnapshot(0, total - 1, Math.Min(total, item.CurrentDownloaded), DownloadTexts.IsLive(item.Status), item.Speed)
            });
        }
        return (null, total, Array.Empty<SegmentSnapshot>());
    }

    /// <summary>
    /// Media always reads yes. Unknown is shown only while nothing has been learned: no resume
    /// support, an unknown total, no final URL and no segments.
    /// </summary>
    static string ResumeTextOf(DownloadItem item) =>
        item.Kind == DownloadKind.Media
            ? Loc.Get("S.Common.Yes")
            : item.Transfer is { ResumeSupported: false, TotalBytes: < 0, FinalUrl: null or "", Segments.Count: 0 }
                ? Loc.Get("S.Common.Unknown")
                : Loc.Get(item.Transfer.ResumeSupported ? "S.Common.Yes" : "S.Common.No");

    /// <summary>الاسم المعروض.</summary>
    internal static string DisplayName(DownloadItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.FileName)) return item.FileName!;
        if (item.Media?.Title is { Length: > 0 } title) return title;
        return Uri.TryCreate(item.Url, UriKind.Absolute, out var uri)
            ? Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? "").Trim('/') is { Length: > 0 } last ? last : uri.Host
            : item.Url ?? "";
    }
}
