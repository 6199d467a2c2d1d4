/*
 * Lists a playlist and turns its checked entries into downloads. LoadPlaylistAsync streams entries
 * from the backend into a concurrent queue and posts at most one pending flush to the UI thread at
 * a time; FlushEntries drains the queue into numbered rows. A generation counter, raised by each
 * new listing and by ResetPlaylist, lets callbacks and flushes from an older listing drop their
 * entries. Checkbox changes on rows feed CheckedCount, which drives the selection texts and
 * CanDownload. The chosen quality rule becomes a format selector in BuildPlaylistRequests, which
 * builds one pending download per checked http or https entry.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Media;

public sealed partial class MediaPickerViewModel
{
    // ------------------------------------------------------------------ playlist state

    private static readonly string[] RuleKeys =
        ["best", "2160", "1440", "1080", "720", "480", "360", "mp3-320", "mp3-192", "mp3-128", "m4a", "opus"];

    /// <summary>
    /// Rows are numbered as they arrive: each row's Position is the row count before it was added
    /// plus one, so positions run 1, 2, 3… in arrival order.
    /// </summary>
    public ObservableCollection<PlaylistRowViewModel> PlaylistRows { get; } = [];

    /// <summary>
    /// extract-flat emits a line per entry; the UI thread takes them in small
    /// batches rather than once per entry or all at the end.
    /// </summary>
    private readonly ConcurrentQueue<PlaylistEntry> _pendingEntries = new();

    private string _playlistTitle = "";
    private string _playlistUploader = "";
    /// <summary>Whether a playlist gets a folder of its own.</summary>
    private bool _createPlaylistFolder;
    /// <summary>
    /// Seeded from the backend in the constructor and replaced through Queues on a language change.
    /// </summary>
    private IReadOnlyList<QueueChoice> _queues;
    private IReadOnlyList<RuleChoice> _rules = [];
    private RuleChoice? _selectedRule;
    /// <summary>
    /// Assigned only the first time RebuildRules runs (??=), so RememberChoices can tell whether
    /// the user moved away from the rule the picker opened with.
    /// </summary>
    private string? _initialRuleKey;
    private QueueChoice? _selectedQueue;
    /// <summary>
    /// Both range ends are kept at 1 or more by their setters; the upper bound is applied only when
    /// CheckRange clamps to the row count.
    /// </summary>
    private int _rangeFrom = 1;
    private int _rangeTo = 1;
    /// <summary>
    /// Each listing captures the value it incremented. A mismatch later means a newer listing or a
    /// reset has started, and the older listing's entries are dropped.
    /// </summary>
    private int _listingGeneration;
    private bool _isListing;
    private int _checkedCount;
    /// <summary>
    /// 0 or 1, swapped with Interlocked: 1 means a flush is already posted, so further entries only
    /// join the queue.
    /// </summary>
    private int _flushScheduled;
    /// <summary>
    /// Zero-based index of the last toggled row and the anchor for shift-click; -1 means there is
    /// no anchor yet.
    /// </summary>
    private int _lastToggled = -1;

    /// <summary>The playlist's id as reported by yt-dlp.</summary>
    private string? _playlistId;
    private string? _playlistExtractor;
    /// <summary>
    /// The count reported for the whole playlist. It can exceed the rows listed, which is what the
    /// truncated text reports.
    /// </summary>
    private int? _totalCount;
    /// <summary>How many entries of a multi-video post are read ahead.</summary>
    internal const int MaxPrefetchedEntries = 20;

    /// <summary>Row thumbnails load at most four at a time.</summary>
    private readonly SemaphoreSlim _thumbnailGate = new(4, 4);

    /// <summary>
    /// Runs under the token from Restart, and LoadAsync catches its failures. Rows appear while the
    /// listing is still running, and the closing block fills in the playlist's metadata once the
    /// backend returns.
    /// </summary>
    private async Task LoadPlaylistAsync(CancellationToken ct)
    {
        // From here on, a callback or flush from an earlier listing sees a different generation
        // and adds nothing.
        int generation = Interlocked.Increment(ref _listingGeneration);
        IsListing = true;
        PlaylistTitle = _request.Title ?? "";
        ApplyDefaultFolder(SelectedRule?.IsAudio == true);

        // noPlaylist is false so the backend lists the entries instead of one video; the callback
        // receives one entry at a time while the listing runs.
        var playlist = await _backend.ExtractPlaylistAsync(_pageUrl, ExtractOptions(noPlaylist: false),
            entry =>
            {
                // An entry that arrives after cancellation, or after a newer listing or reset
                // began, is neither queued nor shown.
                if (ct.IsCancellationRequested || generation != Volatile.Read(ref _listingGeneration)) return;
                _pendingEntries.Enqueue(entry);
                // One UI post per batch, not per entry: a playlist streams lines faster
                // than the dispatcher reliably gets to them.
                if (Interlocked.Exchange(ref _flushScheduled, 1) == 0)
                    OnUi(() => FlushEntries(generation));
            }, ct);

        // A cancelled listing stops here, before it overwrites the id, uploader or title.
        ct.ThrowIfCancellationRequested();
        // Drains whatever is still queued, since a flush already posted may not have run yet.
        FlushEntries(generation);

        _playlistId = playlist.Id;
        _playlistExtractor = playlist.Extractor;
        // Without an uploader from the backend, the first row's channel is used, then an empty
        // string.
        _playlistUploader = playlist.Uploader ?? PlaylistRows.FirstOrDefault()?.Channel ?? "";
        _totalCount = playlist.TotalCount;
        // Title order: the backend's title, then the request's title set at the start, then the
        // site name.
        if (!string.IsNullOrWhiteSpace(playlist.Title)) PlaylistTitle = playlist.Title!;
        else if (string.IsNullOrWhiteSpace(PlaylistTitle)) PlaylistTitle = SiteName;

        IsListing = false;
        // The default range covers every listed row, so "apply range" on untouched values keeps
        // all of them.
        RangeTo = PlaylistRows.Count;
        State = PickerState.Ready;
        RefreshPlaylistTexts();
    }

    /// <summary>
    /// Runs on the UI thread, either as a posted callback or directly at the end of
    /// LoadPlaylistAsync.
    /// </summary>
    private void FlushEntries(int generation)
    {
        // The flag is cleared before draining. An entry queued during the drain then posts a new
        // flush instead of being stranded until the next one.
        Interlocked.Exchange(ref _flushScheduled, 0);
        // A flush posted by a superseded listing does nothing.
        if (generation != _listingGeneration) return;
        bool added = false;
        while (_pendingEntries.TryDequeue(out var entry))
        {
            // Position is 1-based: the first row is 1 when the collection is empty.
            var row = new PlaylistRowViewModel(entry, PlaylistRows.Count + 1);
            row.PropertyChanged += OnPlaylistRowChanged;
            PlaylistRows.Add(row);
            added = true;
        }
        // An empty drain raises nothing, so a flush that found its entries already taken by an
        // earlier flush costs no notifications.
        if (!added) return;
        // The first batch opens the list while the rest is still streaming.
        if (State == PickerState.Loading) State = PickerState.Ready;
        // Without a thumbnail of its own the header shows the first entry's.
        if (Thumbnail is null && _thumbnailUrl is null && PlaylistRows.Count > 0)
            LoadHeaderThumbnailAsync(PlaylistRows[0].Entry.ThumbnailUrl, _cts.Token);
        // CheckedCount, AllChecked and SelectionText depend on the row total, which just grew.
        RecountChecked();
        Raise(nameof(RangeMaximum));
        RefreshPlaylistTexts();
    }

    /// <summary>A new address while the old list is still streaming must not merge the two.</summary>
    private void ResetPlaylist()
    {
        // Raising the generation makes any callback or posted flush still on its way from the old
        // listing drop its entries.
        Interlocked.Increment(ref _listingGeneration);
        while (_pendingEntries.TryDequeue(out _)) { }
        // Detached so the cleared rows can no longer trigger RecountChecked.
        foreach (var row in PlaylistRows) row.PropertyChanged -= OnPlaylistRowChanged;
        PlaylistRows.Clear();
        _playlistUploader = "";
        _playlistId = null;
        _playlistExtractor = null;
        _totalCount = null;
        _lastToggled = -1;
        IsListing = false;
        // The rules live with the picker; they only change with the language.
        if (_rules.Count == 0) RebuildRules();
        RecountChecked();
        RefreshPlaylistTexts();
    }

    /// <summary>
    /// Raises every playlist text at once; called after a flush, a reset, the end of a listing and
    /// a language change.
    /// </summary>
    private void RefreshPlaylistTexts()
    {
        Raise(nameof(PlaylistMeta));
        Raise(nameof(PlaylistCountText));
        Raise(nameof(SelectionText));
        Raise(nameof(DownloadCountText));
        Raise(nameof(DownloadText));
        Raise(nameof(TruncatedText));
        Raise(nameof(IsTruncated));
        Raise(nameof(QueueOptions));
        Raise(nameof(SelectedQueue));
        Raise(nameof(AllChecked));
        RaiseSummary();
    }

    // ------------------------------------------------------------------ rules

    /// <summary>Rebuilds the rule list in the current language and keeps the chosen rule.</summary>
    private void RebuildRules()
    {
        // Keeps the chosen key across a rebuild. On the first build there is none, and
        // DefaultRuleKey decides.
        string? previous = _selectedRule?.Key;
        Rules = RuleKeys.Select(k => new RuleChoice(k, RuleLabel(k))).ToArray();
        // Clearing the field makes the setter compare the new choice with null rather than the old
        // one, so its notifications and the folder update run.
        _selectedRule = null;
        // Falls back to the first rule ("best") when neither the previous nor the default key is
        // among RuleKeys.
        SelectedRule = Rules.FirstOrDefault(r => r.Key == (previous ?? DefaultRuleKey())) ?? Rules[0];
        _initialRuleKey ??= SelectedRule?.Key;
    }

    /// <summary>
    /// Keys without a case of their own are video height caps: "1080" is shown with the
    /// "S.Media.Rule.UpTo" text and "1080p".
    /// </summary>
    private static string RuleLabel(string key) => key switch
    {
        "best" => Loc.Get("S.Media.Rule.Best"),
        "mp3-320" => Loc.Format("S.Media.Rule.Mp3", 320),
        "mp3-192" => Loc.Format("S.Media.Rule.Mp3", 192),
        "mp3-128" => Loc.Format("S.Media.Rule.Mp3", 128),
        "m4a" => Loc.Get("S.Media.Rule.M4a"),
        "opus" => Loc.Get("S.Media.Rule.Opus"),
        _ => Loc.Format("S.Media.Rule.UpTo", key + "p"),
    };

    /// <summary>
    /// The setting may hold "audio", which maps to an audio rule, or a cap this
    /// window does not offer, which falls back to Best.
    /// </summary>
    private string DefaultRuleKey()
    {
        // Priority: audio-only request, then the request's quality, then the saved setting, then
        // "best", trimmed and lower-cased.
        var m = _backend.Media;
        string pref = (_request.AudioOnly ? "audio" : (_request.PreferredQuality ?? m.PreferredQuality))
            ?.Trim().ToLowerInvariant() ?? "best";
        if (pref == "audio")
        {
            string format = m.AudioFormat?.Trim().ToLowerInvariant() ?? "";
            if (format is "m4a" or "opus") return format;
            // Picks the offered MP3 bitrate nearest the saved one, and OrderBy keeps ties in list
            // order. For 256 the distances are 64, 64 and 128, so 320 wins the tie. For 160 they
            // are 160, 32 and 32, so 192 wins.
            int bitrate = new[] { 320, 192, 128 }.OrderBy(k => Math.Abs(k - m.AudioBitrateKbps)).First();
            return "mp3-" + bitrate.ToString(CultureInfo.InvariantCulture);
        }
        // A cap the window lacks, such as "4320", becomes "best".
        return RuleKeys.Contains(pref) ? pref : "best";
    }

    // ------------------------------------------------------------------ selection

    private void OnPlaylistRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlaylistRowViewModel.IsChecked)) RecountChecked();
    }

    private void RecountChecked()
    {
        // Counts every row rather than adjusting by one. SetAllChecked and InvertChecked therefore
        // trigger one full count per row they change.
        CheckedCount = PlaylistRows.Count(r => r.IsChecked);
        Raise(nameof(AllChecked));
        Raise(nameof(SelectionText));
    }

    private void SetAllChecked(bool value)
    {
        foreach (var row in PlaylistRows) row.IsChecked = value;
        // Asks WPF to re-query command CanExecute, so the download buttons follow the new count.
        CommandManager.InvalidateRequerySuggested();
    }

    private void InvertChecked()
    {
        foreach (var row in PlaylistRows) row.IsChecked = !row.IsChecked;
    }

    /// <summary>
    /// 1-based and inclusive; <paramref name="exclusive"/> is the checkbox
    /// deciding whether rows outside the range are cleared.
    /// </summary>
    public void CheckRange(int from, int to, bool exclusive)
    {
        // With no rows the range is ignored, and the clamp below also needs a count of at least 1.
        if (PlaylistRows.Count == 0) return;
        // The ends may come in either order and out of bounds. From 5 to 2 with 3 rows gives lo 2
        // and hi 3.
        int lo = Math.Clamp(Math.Min(from, to), 1, PlaylistRows.Count);
        int hi = Math.Clamp(Math.Max(from, to), 1, PlaylistRows.Count);
        // Exclusive clears rows outside lo..hi. Otherwise rows outside keep their current tick,
        // and rows inside are always ticked.
        foreach (var row in PlaylistRows)
            row.IsChecked = (row.Position >= lo && row.Position <= hi) || (!exclusive && row.IsChecked);
    }

    /// <summary>Shift-click marks everything between this row and the previous toggled one.</summary>
    public void OnRowToggled(PlaylistRowViewModel row, bool shift)
    {
        // The index is 0-based, unlike row.Position. A row no longer in the list is ignored.
        int index = PlaylistRows.IndexOf(row);
        if (index < 0) return;
        // The anchor is re-checked against the count because rows may have been cleared since it
        // was set.
        if (shift && _lastToggled >= 0 && _lastToggled < PlaylistRows.Count)
        {
            int from = Math.Min(_lastToggled, index), to = Math.Max(_lastToggled, index);
            // Copies the clicked row's new state over both ends and everything between. With an
            // anchor at 2 and a click at 6, rows 2 through 6 match the clicked row.
            for (int i = from; i <= to; i++) PlaylistRows[i].IsChecked = row.IsChecked;
        }
        _lastToggled = index;
    }

    public void RequestThumbnail(PlaylistRowViewModel row)
    {
        // ClaimThumbnailLoad makes the request count once per row. A row without a thumbnail
        // address loads nothing.
        if (!row.ClaimThumbnailLoad() || string.IsNullOrWhiteSpace(row.Entry.ThumbnailUrl)) return;
        // Not awaited; the gate below limits how many of these loads run at once.
        LoadRowThumbnailAsync(row, _cts.Token);
    }

    private async Task LoadRowThumbnailAsync(PlaylistRowViewModel row, CancellationToken ct)
    {
        try
        {
            // Waiting for a slot observes the token, so a cancelled picker stops queued loads
            // before they start.
            await _thumbnailGate.WaitAsync(ct);
            try
            {
                var image = await LoadThumbnailAsync(row.Entry.ThumbnailUrl, ct);
                // An image that arrives after cancellation is discarded.
                if (image is not null && !ct.IsCancellationRequested) row.Thumbnail = image;
            }
            finally { _thumbnailGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    // ------------------------------------------------------------------ playlist values

    public string PlaylistTitle { get => _playlistTitle; private set => Set(ref _playlistTitle, value); }

    public string PlaylistMeta
    {
        get
        {
            // While listing, only the rows received so far are counted.
            if (IsListing) return Loc.Format("S.Media.Pl.LoadingCount", PlaylistRows.Count);
            // The larger of the reported total and the rows listed is shown: 200 reported and 100
            // listed shows 200.
            string count = Loc.Format("S.Media.Pl.Videos", _totalCount is { } t && t > PlaylistRows.Count ? t : PlaylistRows.Count);
            return string.IsNullOrWhiteSpace(_playlistUploader) ? count : _playlistUploader + " · " + count;
        }
    }

    /// <summary>
    /// Same larger-of rule as PlaylistMeta, formatted with the invariant culture and without a
    /// label.
    /// </summary>
    public string PlaylistCountText =>
        (_totalCount is { } total && total > PlaylistRows.Count ? total : PlaylistRows.Count)
        .ToString(CultureInfo.InvariantCulture);

    public bool IsListing
    {
        get => _isListing;
        private set
        {
            // Set returns false when the value did not change, and then nothing is raised.
            if (!Set(ref _isListing, value)) return;
            Raise(nameof(PlaylistMeta));
            Raise(nameof(CanDownload));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public int CheckedCount
    {
        get => _checkedCount;
        private set
        {
            if (!Set(ref _checkedCount, value)) return;
            Raise(nameof(SelectionText));
            Raise(nameof(AllChecked));
            Raise(nameof(DownloadCountText));
            Raise(nameof(DownloadText));
            RaiseSummary();
            Raise(nameof(CanDownload));
        }
    }

    public string SelectionText =>
        PlaylistRows.Count == 0 ? "" : Loc.Format("S.Media.Pl.Selected", CheckedCount, PlaylistRows.Count);

    public string DownloadCountText => Loc.Format("S.Media.Pl.Download", CheckedCount);

    /// <summary>null is the indeterminate third state of the select-all checkbox.</summary>
    public bool? AllChecked
    {
        // No rows or none checked gives false, all checked gives true, and anything in between
        // gives null.
        get => PlaylistRows.Count == 0 ? false : CheckedCount == 0 ? false : CheckedCount == PlaylistRows.Count ? true : null;
        // Null from the checkbox counts as unchecking all.
        set => SetAllChecked(value == true);
    }

    /// <summary>
    /// Shown only after listing ends, when fewer rows arrived than reported, for example 100 of
    /// 200.
    /// </summary>
    public string TruncatedText => _totalCount is { } total && total > PlaylistRows.Count && !IsListing
        ? Loc.Format("S.Media.Pl.Truncated", PlaylistRows.Count, total)
        : "";

    public bool IsTruncated => TruncatedText.Length > 0;

    public IReadOnlyList<RuleChoice> Rules { get => _rules; private set => Set(ref _rules, value); }

    /// <summary>
    /// A null value is ignored: the selector clears its selection while its chosen item
    /// is being removed, which must not overwrite the choice itself.
    /// </summary>
    public RuleChoice? SelectedRule
    {
        get => _selectedRule;
        set
        {
            // Besides ignoring null, an unchanged choice also returns early.
            if (value is null || !Set(ref _selectedRule, value)) return;
            Raise(nameof(RuleIsVideo));
            RaiseSummary();
            // In playlist mode the default folder and category follow whether the rule is audio.
            if (Mode == PickerMode.Playlist) ApplyDefaultFolder(value.IsAudio);
        }
    }

    public bool RuleIsVideo => _selectedRule is { IsAudio: false };

    public bool CreatePlaylistFolder { get => _createPlaylistFolder; set => Set(ref _createPlaylistFolder, value); }

    public IReadOnlyList<QueueChoice> Queues
    {
        get => _queues;
        private set
        {
            if (!Set(ref _queues, value)) return;
            string? id = _selectedQueue?.Id;
            // The selection is kept by id. If the chosen queue has vanished it becomes null, and
            // the getter shows the "none" option.
            _selectedQueue = id is null ? null : QueueOptions.FirstOrDefault(q => q.Id == id);
            Raise(nameof(QueueOptions));
            Raise(nameof(SelectedQueue));
        }
    }

    /// <summary>
    /// The first option, with an empty id, stands for no queue. A new list is built on every read.
    /// </summary>
    public IReadOnlyList<QueueChoice> QueueOptions =>
    [
        new("", Loc.Get("S.Media.Pl.QueueNone")),
        .. Queues,
    ];

    public QueueChoice SelectedQueue
    {
        get => _selectedQueue ?? QueueOptions[0];
        set => Set(ref _selectedQueue, value);
    }

    /// <summary>"Download later" without a chosen queue goes to the main queue.</summary>
    private string LaterQueueId() => Mode == PickerMode.Playlist && _selectedQueue is { Id.Length: > 0 } chosen
        ? chosen.Id
        : "main";

    /// <summary>
    /// Values below 1 become 1, with no upper bound here.
    /// </summary>
    public int RangeFrom { get => _rangeFrom; set => Set(ref _rangeFrom, Math.Max(1, value)); }
    public int RangeTo { get => _rangeTo; set => Set(ref _rangeTo, Math.Max(1, value)); }
    /// <summary>
    /// Never below 1, even for an empty list.
    /// </summary>
    public int RangeMaximum => Math.Max(1, PlaylistRows.Count);

    /// <summary>
    /// One download per checked entry; the rule becomes a format selector that each
    /// entry resolves on its own.
    /// </summary>
    private List<PendingDownload> BuildPlaylistRequests()
    {
        // These exceptions are caught in DownloadAsync and shown as an add failure.
        var rule = _selectedRule ?? throw new InvalidOperationException("No quality rule.");
        if (IsListing) throw new InvalidOperationException("The playlist is still being listed.");

        // One folder per playlist, named after it.
        string folder = Folder.Trim();
        // The playlist title, or the site name when the title is blank, goes through
        // MediaFileNames.Sanitize and becomes a subfolder of the chosen folder.
        if (CreatePlaylistFolder)
            folder = Path.Combine(folder, MediaFileNames.Sanitize(
                PlaylistTitle.Trim().Length > 0 ? PlaylistTitle : SiteName, 80, "Playlist"));

        var requests = new List<PendingDownload>();
        foreach (var row in PlaylistRows.Where(r => r.IsChecked))
        {
            var e = row.Entry;
            // Entries whose address is not absolute http or https are skipped silently, so the
            // list can be shorter than the checked count.
            if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) continue;
            // Each entry keeps the rule rather than format ids: the selector lets every video
            // resolve its own formats. For a video rule the audio fields carry the saved audio
            // settings.
            var media = new MediaRequest
            {
                PageUrl = e.Url,
                Title = row.Title,
                Uploader = e.Channel ?? (_playlistUploader.Length > 0 ? _playlistUploader : null),
                ThumbnailUrl = e.ThumbnailUrl,
                Extractor = _playlistExtractor,
                MediaId = e.Id,
                DurationSeconds = e.Duration,
                FormatSelector = MediaQuality.SelectorFor(
                    rule.Height?.ToString(CultureInfo.InvariantCulture), ContainerCode, rule.IsAudio),
                QualityLabel = rule.IsAudio
                    ? (rule.AudioBitrateKbps > 0
                        ? $"{MediaText.AudioFormatName(rule.AudioFormat)} · {rule.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture)} kbps"
                        : MediaText.AudioFormatName(rule.AudioFormat))
                    : (rule.Height is { } h
                        ? h.ToString(CultureInfo.InvariantCulture) + "p · " + ContainerCode.ToUpperInvariant()
                        : ContainerCode.ToUpperInvariant()),
                Container = ContainerCode,
                AudioOnly = rule.IsAudio,
                AudioFormat = rule.IsAudio ? rule.AudioFormat : _backend.Media.AudioFormat,
                AudioBitrateKbps = rule.IsAudio ? rule.AudioBitrateKbps : _backend.Media.AudioBitrateKbps,
                EmbedThumbnail = EmbedThumbnail,
                EmbedMetadata = EmbedMetadata,
                PlaylistId = _playlistId,
                PlaylistTitle = PlaylistTitle,
                PlaylistIndex = e.Index > 0 ? e.Index : row.Position,
            };
            // The second argument unticks the row, and DownloadAsync runs it only for rows that
            // were added when the batch was added partially.
            requests.Add(new PendingDownload(new NewDownloadRequest
            {
                Url = e.Url,
                Kind = DownloadKind.Media,
                Referrer = _request.Referrer,
                UserAgent = _request.UserAgent,
                FileName = _backend.BuildFileName(media),
                SaveDirectory = folder,
                Description = SiteName + " · " + media.QualityLabel,
                Media = media,
                Source = _request.Source,
                Headers = ReplayHeaders(),
            }, () => row.IsChecked = false)); // unselect only what this job actually queued
        }
        // Can be empty; DownloadAsync then returns without an error.
        return requests;
    }
}
