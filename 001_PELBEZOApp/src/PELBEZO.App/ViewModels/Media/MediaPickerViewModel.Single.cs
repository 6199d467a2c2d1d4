/*
 * Reads one page, or a multi-video post, and turns its formats into selectable video and audio
 * rows plus a subtitle list. LoadSingleAsync passes the media info to ApplyInfo, which builds the
 * rows and subtitles and applies the default folder. A post with more than one entry gets tiles
 * from SetUpEntries; the first twenty are read ahead one at a time, and the rest are read when
 * opened. Switching tiles goes through ShowEntry, which rebuilds the rows with keepSelection so
 * the nearest equivalent quality stays chosen. A selection change moves the default folder and the
 * suggested file name. The footer's summary, download text and CanDownload are derived from this
 * shared state. Free-space answers carry a generation, so a stale one is dropped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Media;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

public sealed partial class MediaPickerViewModel
{
    // ------------------------------------------------------------------ single video state

    public ObservableCollection<QualityRowViewModel> VideoRows { get; } = [];
    /// <summary>
    /// Video and audio rows are rebuilt together by BuildRows, and each option goes into exactly
    /// one of them.
    /// </summary>
    public ObservableCollection<QualityRowViewModel> AudioRows { get; } = [];
    public ObservableCollection<SubtitleRowViewModel> SubtitleRows { get; } = [];
    /// <summary>
    /// Starts as a view over an empty array; BuildSubtitles replaces it with a filtered and grouped
    /// view over SubtitleRows.
    /// </summary>
    public ICollectionView SubtitlesView { get; private set; } = CollectionViewSource.GetDefaultView(Array.Empty<SubtitleRowViewModel>());

    /// <summary>
    /// The media info on screen. It is null before a load and after ResetSingle, and guards the
    /// folder and file-name updates.
    /// </summary>
    private MediaInfo? _info;
    /// <summary>
    /// The last header thumbnail address asked for; LoadHeaderThumbnailAsync drops any image for an
    /// older address.
    /// </summary>
    private string? _thumbnailUrl;
    /// <summary>
    /// Once set, BuildRows no longer consults RequestedRow, so the caller's format choice applies
    /// to the first fresh build only.
    /// </summary>
    private bool _requestChoiceApplied;
    /// <summary>
    /// The height picked without the user on the last fresh build, or null for audio.
    /// RememberChoices compares it with the final choice.
    /// </summary>
    private int? _preselectedHeight;

    private bool _embedSubtitles;
    /// <summary>
    /// Set by any subtitle tick or embed choice. RememberChoices saves the subtitle settings only
    /// when this is true.
    /// </summary>
    private bool _subtitlesTouched;
    /// <summary>
    /// True when the fresh build ticked rows because of the saved languages.
    /// </summary>
    private bool _subtitlesPreselected;
    private bool _embedThumbnail;
    private bool _embedMetadata;
    /// <summary>
    /// True once the user typed a name. Programmatic renames keep its stem and change only the
    /// extension.
    /// </summary>
    private bool _fileNameEdited;
    /// <summary>
    /// Raised around programmatic writes to FileName, so the setter does not count them as typed.
    /// </summary>
    private bool _settingFileName;

    private string _title = "";
    private string _channel = "";
    private string _metaText = "";
    private string _durationText = "";
    private string _clipText = "";
    private string _subtitleSearch = "";
    private string _fileName = "";
    private string _folder = "";
    /// <summary>The last answer; dropped whenever the folder's root changes.</summary>
    private long? _freeSpaceBytes;
    private string _freeSpaceText = "";
    /// <summary>
    /// The drive root last asked about. UpdateFreeSpace skips the query when the new folder is on
    /// the same root.
    /// </summary>
    private string _freeSpaceRoot = "";
    /// <summary>
    /// Incremented for each new question; QueryFreeSpaceAsync discards an answer whose generation
    /// is older.
    /// </summary>
    private int _freeSpaceGeneration;
    /// <summary>
    /// The container at start-up; RememberChoices saves a container only when it differs.
    /// </summary>
    private string _initialContainer = "mp4";

    public string Title { get => _title; private set => Set(ref _title, value); }
    public string Channel { get => _channel; private set => Set(ref _channel, value); }
    public string MetaText { get => _metaText; private set => Set(ref _metaText, value); }
    /// <summary>
    /// HasDuration is derived from this text, so it is raised with it.
    /// </summary>
    public string DurationText { get => _durationText; private set { if (Set(ref _durationText, value)) Raise(nameof(HasDuration)); } }
    public bool HasDuration => _durationText.Length > 0;

    private ImageSource? _thumbnail;
    public ImageSource? Thumbnail { get => _thumbnail; private set { if (Set(ref _thumbnail, value)) Raise(nameof(HasThumbnail)); } }
    public bool HasThumbnail => _thumbnail is not null;

    private bool _isLive;
    /// <summary>
    /// A live stream is never shown as accelerated, so IsAccelerated is raised too.
    /// </summary>
    public bool IsLive { get => _isLive; private set { if (Set(ref _isLive, value)) Raise(nameof(IsAccelerated)); } }
    public string ClipText { get => _clipText; private set { if (Set(ref _clipText, value)) Raise(nameof(IsClip)); } }
    public bool IsClip => _clipText.Length > 0;
    /// <summary>
    /// Offered on a single page whose address is a playlist that also names one video, unless the
    /// playlist was already forced open.
    /// </summary>
    public bool HasPlaylistHint => IsSingle && !_forcePlaylist && _backend.IsPlaylistUrl(_pageUrl) && _backend.NamesSingleVideo(_pageUrl);

    // Video, audio and subtitles are three tabs; radio buttons bind to them.

    private PickerTab _tab = PickerTab.Video;
    /// <summary>
    /// Radio buttons bind to the three Is…Tab properties, and a change here raises all three.
    /// </summary>
    public PickerTab Tab
    {
        get => _tab;
        set
        {
            if (!Set(ref _tab, value)) return;
            Raise(nameof(IsVideoTab));
            Raise(nameof(IsAudioTab));
            Raise(nameof(IsSubtitlesTab));
        }
    }

    /// <summary>
    /// A setter passed false does nothing, so the button being unchecked does not change the tab;
    /// the one being checked sets it.
    /// </summary>
    public bool IsVideoTab { get => Tab == PickerTab.Video; set { if (value) Tab = PickerTab.Video; } }
    public bool IsAudioTab { get => Tab == PickerTab.Audio; set { if (value) Tab = PickerTab.Audio; } }
    public bool IsSubtitlesTab { get => Tab == PickerTab.Subtitles; set { if (value) Tab = PickerTab.Subtitles; } }

    public bool HasVideoRows => VideoRows.Count > 0;
    public bool HasAudioRows => AudioRows.Count > 0;

    // ------------------------------------------------------------------ options

    private bool _bestQuality;
    /// <summary>
    /// Changing the container rebuilds the rows, because the backend builds options per container.
    /// </summary>
    public bool BestQuality
    {
        get => _bestQuality;
        set
        {
            if (!Set(ref _bestQuality, value)) return;
            Raise(nameof(ContainerIndex));
            // The rows and sizes follow the container.
            RaiseSummary();
            // keepSelection true makes BuildRows look for the row equivalent to the current one.
            if (_info is not null) BuildRows(_info, keepSelection: true);
        }
    }

    /// <summary>0 keeps YouTube's ready MP4, 1 asks yt-dlp to merge the best tracks into MKV.</summary>
    public int ContainerIndex { get => BestQuality ? 1 : 0; set => BestQuality = value == 1; }

    /// <summary>
    /// mkv when BestQuality is on, otherwise mp4; the backend's quality options are built for this
    /// value.
    /// </summary>
    private string ContainerCode => BestQuality ? "mkv" : "mp4";

    /// <summary>The row selected for the current entry; what the footer summarises.</summary>
    private QualityRowViewModel? _selectedRow;
    /// <summary>
    /// Null is ignored, so a list control clearing its selection while rows are rebuilt does not
    /// erase the choice.
    /// </summary>
    public QualityRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (value is null || !Set(ref _selectedRow, value)) return;
            Raise(nameof(SelectedVideoRow));
            Raise(nameof(SelectedAudioRow));
            Raise(nameof(IsAudioSelected));
            Raise(nameof(SubtitlesApply));
            RaiseSummary();
            Raise(nameof(IsAccelerated));
            Raise(nameof(CanDownload));
            // Runs last so the folder and file name see the new row.
            OnSelectionChanged();
        }
    }

    /// <summary>The selected row when it is a video row.</summary>
    public QualityRowViewModel? SelectedVideoRow
    {
        // The video and audio lists each show the shared selection only when it belongs to them; a
        // list showing null is not selecting anything.
        get => _selectedRow?.IsAudio == false ? _selectedRow : null;
        set => SelectedRow = value;
    }

    public QualityRowViewModel? SelectedAudioRow
    {
        get => _selectedRow?.IsAudio == true ? _selectedRow : null;
        set => SelectedRow = value;
    }

    /// <summary>Whether the selected row is an audio row.</summary>
    public bool IsAudioSelected => _selectedRow?.IsAudio == true;

    public bool HasSubtitles => SubtitleRows.Count > 0;
    /// <summary>Filtering 70 languages is noise for a page with one or two captions.</summary>
    public bool ShowSubtitleSearch => SubtitleRows.Count >= 12;

    public string SubtitleSearch
    {
        get => _subtitleSearch;
        set { if (Set(ref _subtitleSearch, value)) SubtitlesView.Refresh(); }
    }

    /// <summary>Subtitles go into the file rather than beside it.</summary>
    public bool EmbedSubtitles
    {
        get => _embedSubtitles;
        set
        {
            if (!Set(ref _embedSubtitles, value)) return;
            _subtitlesTouched = true;
            // Two radio buttons of one group: the other is announced here.
            Raise(nameof(SaveSubtitlesAsSrt));
        }
    }

    /// <summary>The other answer of the same question.</summary>
    public bool SaveSubtitlesAsSrt { get => !EmbedSubtitles; set => EmbedSubtitles = !value; }

    /// <summary>
    /// Subtitles do not apply to an audio-only choice, and BuildMediaRequest sends none then.
    /// </summary>
    public bool SubtitlesApply => !IsAudioSelected;
    /// <summary>
    /// Counted on each read rather than cached.
    /// </summary>
    public int CheckedSubtitleCount => SubtitleRows.Count(r => r.IsChecked);

    /// <summary>Empty while nothing is chosen, so the pill stays hidden.</summary>
    public string SubtitleSummary => CheckedSubtitleCount > 0
        ? Loc.Format("S.Media.Subs.Selected", CheckedSubtitleCount)
        : "";

    public bool EmbedThumbnail { get => _embedThumbnail; set => Set(ref _embedThumbnail, value); }
    public bool EmbedMetadata { get => _embedMetadata; set => Set(ref _embedMetadata, value); }

    /// <summary>
    /// With no info the comparison is against null and gives false.
    /// </summary>
    public bool HasChapters => _info?.Chapters.Count > 0;
    public string MetadataLabel => HasChapters
        ? Loc.Format("S.Media.Opt.MetadataChapters", _info!.Chapters.Count)
        : Loc.Get("S.Media.Opt.Metadata");

    /// <summary>
    /// With keepSelection the current quality is carried over through FindEquivalent. Without it
    /// the request's choice, then the saved preference, then the first row is selected.
    /// </summary>
    private void BuildRows(MediaInfo info, bool keepSelection)
    {
        // The previous option, so the same quality is picked again.
        var previous = keepSelection ? _selectedRow?.Option : null;
        // Options come from the backend for the current container, so switching MP4/MKV can change
        // the available rows.
        var options = _backend.BuildQualityOptions(info, ContainerCode);
        VideoRows.Clear();
        AudioRows.Clear();
        foreach (var option in options)
        {
            var row = new QualityRowViewModel(option, info);
            (row.IsAudio ? AudioRows : VideoRows).Add(row);
        }

        // Switching between 1080p and 1080p60 finds the same 1080p row again.
        var selected = previous is not null
            ? FindEquivalent(previous) : null;
        // Only a fresh build, with nothing carried over, may use the caller's requested format.
        if (selected is null && !keepSelection && !_requestChoiceApplied)
        {
            _requestChoiceApplied = true;
            selected = RequestedRow();
        }
        // The saved preference stays flagged.
        var preferred = PreferredRow(options);
        // The preferred row is flagged whether or not it ends up selected.
        if (preferred is not null) preferred.IsPreferred = true;
        // Fallback order: equivalent or requested row, then the preferred row, then the first
        // video row, then the first audio row.
        selected ??= preferred
            ?? VideoRows.FirstOrDefault() ?? AudioRows.FirstOrDefault();

        // The height picked without the user; only their own clicks are remembered
        // (ShouldRememberHeight).
        if (!keepSelection) _preselectedHeight = selected is { IsAudio: false } ? selected.Option.Height : null;

        // Cleared so the setter runs in full even if the same row instance came back, firing
        // OnSelectionChanged and the raises.
        _selectedRow = null;
        if (selected is not null) SelectedRow = selected;

        // A fresh build opens the tab of the selected row, or the audio tab when there is no video
        // at all.
        if (!keepSelection) Tab = selected?.IsAudio == true || VideoRows.Count == 0 ? PickerTab.Audio : PickerTab.Video;
        else if (Tab == PickerTab.Video && VideoRows.Count == 0) Tab = PickerTab.Audio;

        Raise(nameof(HasVideoRows));
        Raise(nameof(HasAudioRows));
        Raise(nameof(SelectedVideoRow));
        Raise(nameof(SelectedAudioRow));
        Raise(nameof(WindowTitle));
    }

    /// <summary>The row the caller asked for by format id or quality label.</summary>
    private QualityRowViewModel? RequestedRow()
    {
        // The video id is matched together with the requested audio id first, then on its own.
        if (_request.VideoFormatId is { } video)
            return VideoRows.FirstOrDefault(r => r.Option.VideoFormatId == video &&
                (_request.AudioFormatId is null || r.Option.AudioFormatId == _request.AudioFormatId))
                ?? VideoRows.FirstOrDefault(r => r.Option.VideoFormatId == video);
        // The audio id matched on an m4a or opus row wins over the same id in another format.
        if (_request.AudioFormatId is { } audio)
            return AudioRows.FirstOrDefault(r => r.Option.AudioFormatId == audio
                    && r.Option.AudioFormat is "m4a" or "opus")
                ?? AudioRows.FirstOrDefault(r => r.Option.AudioFormatId == audio);
        // The label is compared only up to the first "·" for video: "1080p · MP4" looks for a row
        // labelled "1080p". Audio rows are compared with the whole label.
        if (_request.QualityLabel is { Length: > 0 } label)
        {
            string head = label.Split('·')[0].Trim();
            return VideoRows.FirstOrDefault(r => string.Equals(r.Label, head, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.Option.Label, head, StringComparison.OrdinalIgnoreCase))
                ?? AudioRows.FirstOrDefault(r => string.Equals(r.Label, label.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        // Null lets BuildRows fall back to the preferred row.
        return null;
    }

    private QualityRowViewModel? PreferredRow(IReadOnlyList<QualityOption> options)
    {
        var settings = _backend.Media;
        // Same priority as DefaultRuleKey: audio-only request, then the request's quality, then
        // the saved setting.
        string preference = _request.AudioOnly ? "audio" : (_request.PreferredQuality ?? settings.PreferredQuality);
        // A page without video rows goes the audio route whatever the preference says.
        if (string.Equals(preference, "audio", StringComparison.OrdinalIgnoreCase) || VideoRows.Count == 0)
        {
            string? wanted = settings.AudioFormat?.Trim().ToLowerInvariant();
            // For MP3 the saved bitrate must match too. After that any row in the saved format,
            // then any audio row, then any video row.
            return AudioRows.FirstOrDefault(r => r.Option.AudioFormat == wanted &&
                  (wanted != "mp3" || r.Option.AudioBitrateKbps == settings.AudioBitrateKbps))
                ?? AudioRows.FirstOrDefault(r => r.Option.AudioFormat == wanted)
                ?? AudioRows.FirstOrDefault() ?? VideoRows.FirstOrDefault();
        }
        // MediaQuality.PickPreferred chooses among video options only.
        var video = options.Where(o => o.Kind == "video").ToList();
        var pick = MediaQuality.PickPreferred(video, preference);
        if (pick is not null) return VideoRows.FirstOrDefault(r => r.Option == pick);
        return VideoRows.FirstOrDefault();
    }

    /// <summary>
    /// The same quality of the previous entry; height plus HDR first, then
    /// frame rate, then anything that is not taller. Audio compares format.
    /// </summary>
    private QualityRowViewModel? FindEquivalent(QualityOption previous)
    {
        // Audio first tries the same format and bitrate, then the same format alone.
        if (previous.Kind == "audio")
            return AudioRows.FirstOrDefault(r => r.Option.AudioFormat == previous.AudioFormat && r.Option.AudioBitrateKbps == previous.AudioBitrateKbps)
                ?? AudioRows.FirstOrDefault(r => r.Option.AudioFormat == previous.AudioFormat);
        // From 1080p60 SDR: first a 1080p row at 60 fps, then any 1080p SDR row, then the first
        // row in list order no taller than 1080. A null result sends BuildRows to the preferred
        // row.
        return VideoRows.FirstOrDefault(r => r.Option.Height == previous.Height && Math.Round(r.Option.Fps) == Math.Round(previous.Fps) && r.Option.IsHdr == previous.IsHdr)
            ?? VideoRows.FirstOrDefault(r => r.Option.Height == previous.Height && r.Option.IsHdr == previous.IsHdr)
            ?? VideoRows.FirstOrDefault(r => r.Option.Height <= previous.Height);
    }

    /// <summary>
    /// With keepSelection the ticked (code, automatic) pairs survive the rebuild. Otherwise ticks
    /// come from the saved languages and the embed setting.
    /// </summary>
    private void BuildSubtitles(MediaInfo info, bool keepSelection)
    {
        var wanted = keepSelection
            ? SubtitleRows.Where(r => r.IsChecked).Select(r => (r.Code, r.IsAutomatic)).ToHashSet()
            : null;
        foreach (var row in SubtitleRows) row.PropertyChanged -= OnSubtitleChanged;
        SubtitleRows.Clear();

        // Saved languages are trimmed and use hyphens: "en_US" becomes "en-US", and blank entries
        // are dropped.
        var preferred = _backend.Media.SubtitleLanguages.Select(l => l.Trim().Replace('_', '-')).Where(l => l.Length > 0).ToList();
        // Languages that have a manual track; an automatic track in one of them is hidden.
        var manualLanguages = info.Subtitles.Where(t => !t.IsAutomatic).Select(t => t.Language)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Order within a group is the track's own; rank only decides the choices.
        int Rank(SubtitleTrack t) =>
            preferred.FindIndex(p => string.Equals(p, t.Language, StringComparison.OrdinalIgnoreCase)
                || t.Language.StartsWith(p + "-", StringComparison.OrdinalIgnoreCase)) is >= 0 and var i ? i : int.MaxValue;

        // Order: manual before automatic, then saved-language rank, then "-orig" codes, then name
        // in the current culture.
        foreach (var row in info.Subtitles
            // Automatic captions only where no manual track has the language.
            .Where(t => !t.IsAutomatic || !manualLanguages.Contains(t.Language))
            .Select(t => new SubtitleRowViewModel(t))
            .OrderBy(r => r.IsAutomatic).ThenBy(r => Rank(r.Track))
            // Original-language tracks first.
            .ThenByDescending(r => r.Code.EndsWith("-orig", StringComparison.OrdinalIgnoreCase))
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // A kept tick wins. Fresh rows are ticked only when embedding is saved as on, the
            // track is manual and its language is in the saved list.
            row.IsChecked = wanted?.Contains((row.Code, row.IsAutomatic))
                ?? (_backend.Media.EmbedSubtitles && !row.IsAutomatic && Rank(row.Track) != int.MaxValue);
            row.PropertyChanged += OnSubtitleChanged;
            SubtitleRows.Add(row);
        }

        // Fresh rows: whatever is ticked came from the saved languages.
        if (wanted is null) _subtitlesPreselected = SubtitleRows.Any(r => r.IsChecked);

        // A new view each time, filtered by the search text and grouped by Group; SubtitleSearch
        // refreshes this view.
        var view = new ListCollectionView(SubtitleRows)
        {
            Filter = o => ((SubtitleRowViewModel)o).Matches(_subtitleSearch),
        };
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SubtitleRowViewModel.Group)));
        SubtitlesView = view;
        Raise(nameof(SubtitlesView));
        Raise(nameof(HasSubtitles));
        Raise(nameof(ShowSubtitleSearch));
        Raise(nameof(SubtitleSummary));
        Raise(nameof(CheckedSubtitleCount));
    }

    private void OnSubtitleChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only tick changes count as the user touching the subtitles.
        if (e.PropertyName != nameof(SubtitleRowViewModel.IsChecked)) return;
        _subtitlesTouched = true;
        Raise(nameof(SubtitleSummary));
        Raise(nameof(CheckedSubtitleCount));
    }

    /// <summary>The folder and the file name follow the selected row.</summary>
    private void OnSelectionChanged()
    {
        // Without media info, as in stream mode, the folder is left alone, while the file name
        // still follows the selection.
        if (_info is not null) ApplyDefaultFolder(IsAudioSelected);
        UpdateFileName();
    }

    /// <summary>
    /// Follows the media/audio kind until the user picks a folder of their own; picking a
    /// category clears this, because a category and a base folder are exclusive.
    /// </summary>
    private void ApplyDefaultFolder(bool audio)
    {
        // The category follows audio or video until the user picks one; once chosen, it is left
        // alone.
        if (!_categoryChosen)
        {
            string wanted = audio ? "Music" : "Video";
            // When no "Music" or "Video" category exists, the first category is used, or null when
            // there are none.
            var match = _categories.FirstOrDefault(c => c.Key == wanted) ?? _categories.FirstOrDefault();
            // The flag tells the SelectedCategory setter the change is not the user's, so it
            // neither marks a choice nor moves the folder.
            _settingCategory = true;
            try { SelectedCategory = match; }
            finally { _settingCategory = false; }
        }
        // The default folder applies only while neither a folder nor a category was chosen, and
        // SetFolder does not count it as the user's.
        if (!_folderChosen && !_categoryChosen) SetFolder(_backend.DefaultFolder(audio), byUser: false);
    }

    private void RefreshCategories()
    {
        string? key = _selectedCategory?.Key;
        _categories = _backend.Categories;
        // The selection is matched by key in the new list, and becomes null when the key is gone.
        _selectedCategory = _categories.FirstOrDefault(c => c.Key == key);
        Raise(nameof(Categories));
        Raise(nameof(SelectedCategory));
    }

    /// <summary>Keeps a hand-edited name but moves its extension with the chosen container.</summary>
    private void UpdateFileName()
    {
        string suggested;
        // In stream mode the name comes from the selected stream; nothing happens without one.
        if (Mode == PickerMode.Streams)
        {
            if (SelectedStream is null) return;
            suggested = _backend.BuildFileName(StreamRequestForName(SelectedStream));
        }
        else
        {
            // A selection is needed. The name is built from the same request that would be
            // downloaded, including the current entry's index.
            if (_info is null || _selectedRow is null) return;
            var media = BuildMediaRequest(_info, _selectedRow.Option, CurrentEntryIndex());
            suggested = _backend.BuildFileName(media);
        }
        if (_fileNameEdited && !string.IsNullOrWhiteSpace(_fileName))
        {
            // A typed "My clip.mp4" with a suggestion of "Title.mkv" becomes "My clip.mkv".
            suggested = Path.GetFileNameWithoutExtension(_fileName) + Path.GetExtension(suggested);
        }
        _settingFileName = true;
        try { FileName = suggested; }
        finally { _settingFileName = false; }
    }

    /// <summary>
    /// The free space of the folder's drive; an answer that arrives after a newer
    /// question was asked is dropped.
    /// </summary>
    private void UpdateFreeSpace()
    {
        // A relative or unreadable folder gives an empty root, and no free space is shown for it.
        string root = DriveRoot(_folder);
        // A folder change on the same drive asks nothing new.
        if (string.Equals(root, _freeSpaceRoot, StringComparison.OrdinalIgnoreCase)) return;
        _freeSpaceRoot = root;
        _freeSpaceBytes = null;
        // Any answer still pending from an earlier root becomes stale.
        int generation = ++_freeSpaceGeneration;
        // Clears the old drive's text at once while the new answer is pending.
        UpdateFreeSpaceText();
        // Not awaited; the answer arrives later on this thread's context through the await.
        if (root.Length > 0) QueryFreeSpaceAsync(root, generation);
    }

    private async Task QueryFreeSpaceAsync(string root, int generation)
    {
        long? space;
        // The lifetime token ends the query when the picker closes.
        try { space = await _backend.FreeSpaceAsync(root, _lifetime.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug($"Free space of {root} unknown ({ex.GetType().Name})");
            return;
        }
        // Dropped when the picker is closed or the folder moved to another root in the meantime.
        if (_disposed || generation != _freeSpaceGeneration) return;
        _freeSpaceBytes = space;
        UpdateFreeSpaceText();
    }

    /// <summary>
    /// Shown only for a positive byte count; the root loses its trailing backslash, so "D:\" is
    /// shown as "D:".
    /// </summary>
    private void UpdateFreeSpaceText() => FreeSpaceText =
        _freeSpaceBytes is > 0 && _freeSpaceRoot.Length > 0
            ? Loc.Format("S.Media.FreeSpace", Format.Bytes(_freeSpaceBytes.Value), _freeSpaceRoot.TrimEnd('\\'))
            : "";

    /// <summary>"" for a relative folder, which cannot be attributed to a drive.</summary>
    internal static string DriveRoot(string? folder)
    {
        // "D:\Videos" gives "D:\". "Videos" and "C:Videos" are not fully qualified and give "".
        if (string.IsNullOrWhiteSpace(folder)) return "";
        try
        {
            string full = folder.Trim();
            return !Path.IsPathFullyQualified(full) ? "" : Path.GetPathRoot(full) ?? "";
        }
        catch (ArgumentException) { return ""; }
    }

    private void Browse()
    {
        // A cancelled dialog returns an empty choice and changes nothing.
        string? chosen = _services.PickFolder(_folder);
        if (string.IsNullOrWhiteSpace(chosen)) return;
        // Marking the folder as chosen stops ApplyDefaultFolder from replacing it.
        _folderChosen = true;
        SetFolder(chosen, byUser: true);
    }

    public ObservableCollection<EntryTileViewModel> Entries { get; } = [];
    private bool _isEntryLoading;
    private EntryTileViewModel? _shownEntry;
    /// <summary>
    /// A post with one entry shows no tiles.
    /// </summary>
    public bool HasEntries => Entries.Count > 1;

    public string EntriesTitle => HasEntries
        ? Loc.Format("S.Media.Entries.Title", Entries.Count) : "";

    public bool IsEntryLoading
    {
        get => _isEntryLoading;
        private set { if (Set(ref _isEntryLoading, value)) Raise(nameof(CanDownload)); }
    }

    /// <summary>
    /// Entries found to have no video never count, even if ticked.
    /// </summary>
    public int CheckedEntryCount => Entries.Count(e => e.IsChecked && !e.HasNoVideo);

    /// <summary>
    /// Builds tiles 1..EntryCount. The tile for the entry just read reuses its info, and every
    /// other tile starts empty.
    /// </summary>
    private void SetUpEntries(MediaInfo first, CancellationToken ct)
    {
        foreach (var tile in Entries) tile.PropertyChanged -= OnEntryChanged;
        Entries.Clear();
        // A post that reports no index is treated as showing entry 1.
        int current = first.EntryIndex ?? 1;
        for (int i = 1; i <= first.EntryCount; i++)
        {
            var tile = new EntryTileViewModel(i);
            if (i == current)
            {
                // Reuse the analysis that was just done for its own address.
                tile.Info = first;
                tile.IsChecked = true;
                tile.IsCurrent = true;
                tile.IsLoading = false;
                tile.FetchStarted = true;
                tile.DurationText = MediaText.Duration(first.Duration);
                _shownEntry = tile;
            }
            tile.PropertyChanged += OnEntryChanged;
            Entries.Add(tile);
        }
        RaiseSingleShape();
        Raise(nameof(CurrentEntry));
        // Neither call is awaited: the current tile's thumbnail and the read-ahead run on while
        // the picker is already usable.
        LoadEntryThumbnailAsync(Entries[current - 1], ct);
        PrefetchEntriesAsync(current, ct);
    }

    private void OnEntryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes that affect the batch count or sizes refresh the footer.
        if (e.PropertyName != nameof(EntryTileViewModel.IsChecked)
            && e.PropertyName != nameof(EntryTileViewModel.HasNoVideo)
            && e.PropertyName != nameof(EntryTileViewModel.Info)) return;
        Raise(nameof(CheckedEntryCount));
        Raise(nameof(CanDownload));
        RaiseSummary();
        Raise(nameof(DownloadText));
    }

    /// <summary>
    /// Reads tiles one after another, never two at once, skipping the current one and stopping
    /// after MaxPrefetchedEntries tiles.
    /// </summary>
    private async Task PrefetchEntriesAsync(int skip, CancellationToken ct)
    {
        // The tile already read is skipped; the first ones are read ahead.
        foreach (var tile in Entries.Where(t => t.Index != skip).Take(MaxPrefetchedEntries).ToList())
        {
            if (ct.IsCancellationRequested) return;
            // A tile opened and fetched meanwhile is not read again.
            if (!tile.FetchStarted) await LoadEntryAsync(tile, ct);
        }
        // The rest wait until they are opened.
        foreach (var tile in Entries.Where(t => !t.FetchStarted)) tile.IsLoading = false;
    }

    private async Task LoadEntryAsync(EntryTileViewModel tile, CancellationToken ct)
    {
        // FetchStarted is set before the await, so the read-ahead and ShowEntry cannot start a
        // second read of the same tile.
        tile.FetchStarted = true;
        tile.IsLoading = true;
        try
        {
            // Reads the same page with the tile's index, so each entry gets its own formats.
            var info = await _backend.ExtractAsync(_pageUrl, ExtractOptions(), tile.Index, ct);
            if (ct.IsCancellationRequested) return;
            tile.Info = info;
            tile.DurationText = MediaText.Duration(info.Duration);
            LoadEntryThumbnailAsync(tile, ct);
            // A tile opened while its read was running is shown as soon as its info is there.
            if (tile.IsCurrent) ShowEntry(tile);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.Debug($"Entry {tile.Index} of a multi-video post has no downloadable video ({ex.GetType().Name})");
            tile.HasNoVideo = true;
            // An entry without video must not stay ticked for the batch.
            tile.IsChecked = false;
            if (tile.IsCurrent && !ct.IsCancellationRequested)
            {
                // A current tile that failed hands the preview back to the last shown tile when
                // that one is still usable, otherwise to the first tile with info.
                var fallback = _shownEntry is { HasNoVideo: false, Info: not null } s && Entries.Contains(s)
                    ? s : Entries.FirstOrDefault(e => e.Info is not null && !e.HasNoVideo);
                if (fallback is not null) ShowEntry(fallback);
            }
        }
        finally
        {
            tile.IsLoading = false;
            // Stops the loading state when the opened tile ended without info.
            if (tile.IsCurrent && tile.Info is null) IsEntryLoading = false;
        }
    }

    private async Task LoadEntryThumbnailAsync(EntryTileViewModel tile, CancellationToken ct)
    {
        var image = await LoadThumbnailAsync(tile.Info?.ThumbnailUrl, ct);
        if (image is not null && !ct.IsCancellationRequested) tile.Thumbnail = image;
    }

    public EntryTileViewModel? CurrentEntry
    {
        get => Entries.FirstOrDefault(e => e.IsCurrent);
        set
        {
            // Only a switch to another tile calls ShowEntry.
            if (value is not null && !value.IsCurrent) ShowEntry(value);
            // Raised even when nothing changed, so a bound list reselects the current tile after a
            // refused switch, such as to a tile without video.
            Raise(nameof(CurrentEntry));
        }
    }

    /// <summary>Shows a tile and ticks it.</summary>
    public void OpenEntry(EntryTileViewModel tile)
    {
        // Tiles without video cannot be opened or toggled.
        if (!Entries.Contains(tile) || tile.HasNoVideo) return;
        if (!tile.IsCurrent) ShowEntry(tile);
        Raise(nameof(CurrentEntry));
        // Opening a tile ticks it.
        if (!tile.IsChecked) tile.IsChecked = true;
    }

    public void ToggleEntry(EntryTileViewModel tile)
    {
        if (!Entries.Contains(tile) || tile.HasNoVideo) return;
        tile.IsChecked = !tile.IsChecked;
    }

    /// <summary>
    /// Switches the preview without losing what was typed or chosen — the last one
    /// is carried to the new entry, or the nearest quality when it lacks that exact one.
    /// </summary>
    private void ShowEntry(EntryTileViewModel tile)
    {
        // A tile known to have no video is never shown.
        if (tile.HasNoVideo) return;
        var previous = Entries.FirstOrDefault(e => e.IsCurrent);
        // The previous tile keeps the typed name, or null when the name was not typed, so
        // switching back restores it.
        if (previous is not null && !ReferenceEquals(previous, tile))
            previous.EditedFileName = _fileNameEdited ? FileName : null;
        foreach (var e in Entries) e.IsCurrent = ReferenceEquals(e, tile);
        Raise(nameof(CurrentEntry));

        // An unread tile shows the loading state; LoadEntryAsync shows it when done. An already
        // running read is not started twice.
        if (tile.Info is null)
        {
            IsEntryLoading = true;
            if (!tile.FetchStarted) LoadEntryAsync(tile, _cts.Token);
            return;
        }

        IsEntryLoading = false;
        _shownEntry = tile;
        // The edit flag travels with the tile, so an untouched tile gets a suggested name again.
        _fileNameEdited = tile.EditedFileName is not null;
        if (tile.EditedFileName is { } name) { _settingFileName = true; try { FileName = name; } finally { _settingFileName = false; } }
        // keepSelection carries the current quality over through FindEquivalent. The selection
        // change then renames the file, keeping the restored stem.
        ApplyInfo(tile.Info, keepSelection: true);
        LoadHeaderThumbnailAsync(tile.Info.ThumbnailUrl, _cts.Token);
    }

    /// <returns>The entry whose link goes into the page reference; null for a lone video.</returns>
    private int? CurrentEntryIndex() => !HasEntries ? null : Entries.FirstOrDefault(e => e.IsCurrent)?.Index;

    public string SummaryText => string.Join(" · ", SummaryParts.Select(p => p.Text));

    public IReadOnlyList<SummaryPart> SummaryParts
    {
        get
        {
            // Playlist and stream modes summarise their own choice; single mode falls through
            // below.
            switch (Mode)
            {
                case PickerMode.Playlist:
                    if (SelectedRule is not { } rule) return [];
                    if (rule.IsAudio) return [new SummaryPart(rule.Label, SummaryKind.Quality)];
                    // An audio rule shows only its label; a video rule adds the container, such as
                    // "MKV".
                    return [new SummaryPart(rule.Label, SummaryKind.Quality), new SummaryPart(ContainerCode.ToUpperInvariant(), SummaryKind.Format)];
                case PickerMode.Streams:
                    return SelectedStream is { } stream ? StreamSummary(stream) : [];
            }
            // Without tiles the selected row's own parts are used.
            if (!HasEntries) return _selectedRow?.SummaryParts ?? [];
            return EntriesSummary();
        }
    }

    private static List<SummaryPart> StreamSummary(StreamRowViewModel stream)
    {
        // Order: kind, quality when known, an adaptive marker, then size when known.
        var parts = new List<SummaryPart> { new SummaryPart(stream.Kind, SummaryKind.Info) };
        if (stream.Quality.Length > 0) parts.Add(new SummaryPart(stream.Quality, SummaryKind.Quality));
        if (stream.IsAdaptive) parts.Add(new SummaryPart(Loc.Get("S.Media.Streams.AdaptiveShort"), SummaryKind.None));
        if (stream.SizeText.Length > 0) parts.Add(new SummaryPart(stream.SizeText, SummaryKind.Info));
        return parts;
    }

    private IReadOnlyList<SummaryPart> EntriesSummary()
    {
        if (_selectedRow is null) return [];
        // With one checked entry or fewer, the summary is the selected row's own.
        if (CheckedEntryCount <= 1) return _selectedRow.SummaryParts;

        var parts = new List<SummaryPart>
        {
            new(Loc.Format("S.Media.Entries.Summary", CheckedEntryCount), SummaryKind.None),
            new(_selectedRow.Label, SummaryKind.Quality)
        };
        if (!_selectedRow.IsAudio) parts.Add(new SummaryPart(_selectedRow.Option.Container.ToUpperInvariant(), SummaryKind.Format));

        // One known size is not the total, and a guess does not become exact
        // because another entry reported one.
        long total = 0;
        bool complete = true, approximate = false;
        foreach (var entry in Entries.Where(e => e.IsChecked && !e.HasNoVideo))
        {
            var chosen = entry.IsCurrent ? _selectedRow.Option
                : entry.Info is { } info ? EquivalentOption(info, _selectedRow.Option) : null;
            // One entry without a known size drops the total altogether: 100 MB and 150 MB give
            // 250 MB, but 100 MB and unknown give no size.
            if (chosen is null || chosen.EstimatedSize <= 0) { complete = false; break; }
            total += chosen.EstimatedSize;
            // One approximate size marks the whole total approximate.
            approximate |= chosen.SizeIsApproximate;
        }
        if (complete && total > 0) parts.Add(new SummaryPart(MediaText.Size(total, approximate), SummaryKind.Info));
        return parts;
    }

    private void RaiseSummary()
    {
        Raise(nameof(SummaryText));
        Raise(nameof(SummaryParts));
    }

    /// <summary>
    /// Playlist: the checked count once rows exist. Single mode: the entry count when more than one
    /// tile is checked. Otherwise the plain download text.
    /// </summary>
    public string DownloadText =>
        Mode == PickerMode.Playlist
            ? (PlaylistRows.Count > 0 ? Loc.Format("S.Media.Pl.Download", CheckedCount) : Loc.Get("S.Media.Download"))
            : (HasEntries && Mode == PickerMode.Single && CheckedEntryCount > 1
                ? Loc.Format("S.Media.Entries.Download", CheckedEntryCount) : Loc.Get("S.Media.Download"));

    public bool IsAccelerated => Mode switch
    {
        PickerMode.Single => _selectedRow?.IsAccelerated == true && !IsLive,
        PickerMode.Streams => SelectedStream is { IsAdaptive: false },
        _ => false,
    };

    public bool CanDownload
    {
        get
        {
            // No download while loading, adding, without a folder, or while the shown tile is
            // still being read.
            if (State != PickerState.Ready || IsEntryLoading || IsAddingDownloads || string.IsNullOrWhiteSpace(_folder)) return false;
            return Mode switch
            {
                PickerMode.Playlist => CheckedCount > 0 && !IsListing,
                PickerMode.Streams => SelectedStream is not null && !string.IsNullOrWhiteSpace(_fileName),
                _ => _selectedRow is not null && !string.IsNullOrWhiteSpace(_fileName) && (!HasEntries || CheckedEntryCount > 0),
            };
        }
    }

    /// <summary>
    /// Writes the fields directly, without notifications, as the constructor calls it before any
    /// binding exists.
    /// </summary>
    private void InitOptionsFromSettings()
    {
        var m = _backend.Media;
        // Any container other than mp4 after normalising turns on MKV, with the request's
        // container taking priority over the setting.
        _bestQuality = MediaQuality.NormalizeContainer(_request.Container ?? m.PreferredContainer) != "mp4";
        _initialContainer = ContainerCode;
        _embedThumbnail = m.EmbedThumbnail;
        _embedMetadata = m.EmbedMetadata;
        _embedSubtitles = m.EmbedSubtitles;
        // New playlists get their own folder by default.
        _createPlaylistFolder = true;
    }

    private async Task LoadSingleAsync(CancellationToken ct)
    {
        var info = await _backend.ExtractAsync(_pageUrl, ExtractOptions(), null, ct);
        // A cancelled load stops before it changes what is shown.
        ct.ThrowIfCancellationRequested();
        ApplyInfo(info, keepSelection: false);
        // Tiles are set up after ApplyInfo so the first tile can reuse the info just applied.
        if (info.EntryCount > 1) SetUpEntries(info, ct);
        State = PickerState.Ready;
        // Not awaited; the header shows without a thumbnail until it arrives.
        LoadHeaderThumbnailAsync(info.ThumbnailUrl, ct);
    }

    /// <summary>A thumbnail that arrives after a newer one was asked for is dropped.</summary>
    private async Task LoadHeaderThumbnailAsync(string? url, CancellationToken ct)
    {
        // Recorded before the await, so a later request for another address makes this one stale.
        _thumbnailUrl = url;
        var image = await LoadThumbnailAsync(url, ct);
        // Set only if no newer address was asked for meanwhile and the load was not cancelled.
        if (!ct.IsCancellationRequested && _thumbnailUrl == url && image is not null) Thumbnail = image;
    }

    private void ResetSingle()
    {
        _info = null;
        // The request's title, when present, stays visible while the page is read again.
        Title = _request.Title ?? "";
        Channel = "";
        MetaText = "";
        DurationText = "";
        Thumbnail = null;
        _thumbnailUrl = null;
        IsLive = false;
        ClipText = "";
        VideoRows.Clear();
        AudioRows.Clear();
        // Rows are detached before clearing so their handlers do not mark subtitles touched.
        foreach (var row in SubtitleRows) row.PropertyChanged -= OnSubtitleChanged;
        SubtitleRows.Clear();
        _subtitlesTouched = false;
        _subtitlesPreselected = false;
        _selectedRow = null;
        foreach (var t in Entries) t.PropertyChanged -= OnEntryChanged;
        Entries.Clear();
        _shownEntry = null;
        IsEntryLoading = false;
        RaiseSingleShape();
    }

    private void ApplyInfo(MediaInfo info, bool keepSelection)
    {
        _info = info;
        // Title fallback order: the page's title, then the request's title, then the site name.
        Title = string.IsNullOrWhiteSpace(info.Title) ? _request.Title ?? SiteName : info.Title;
        // Channel fallback order: channel, uploader, artist, then empty.
        Channel = info.Channel ?? info.Uploader ?? info.Artist ?? "";
        DurationText = MediaText.Duration(info.Duration);
        // Either the live flag or a live status of "is_live" counts as live.
        IsLive = info.IsLive || info.LiveStatus == "is_live";
        // Clip text appears only when a section start exists; a missing end leaves the second
        // argument empty.
        ClipText = info.SectionStart is { } clipStart
            ? Loc.Format("S.Media.Clip", Format.Clock(clipStart), info.SectionEnd is { } end ? Format.Clock(end) : "")
            : "";

        // Empty parts are dropped, so a page without a view count shows only the date.
        MetaText = string.Join(" · ", new[] { MediaText.Views(info.ViewCount), info.UploadDate is { } date ? Loc.Date(date) : "" }.Where(s => s.Length > 0));

        // Rows come before the folder step, because the folder depends on whether the selected row
        // is audio.
        BuildRows(info, keepSelection);
        BuildSubtitles(info, keepSelection);
        // Also applies the folder when no row could be selected, where OnSelectionChanged does not
        // run.
        ApplyDefaultFolder(IsAudioSelected);
        RaiseSingleShape();
    }

    private void RaiseSingleShape()
    {
        Raise(nameof(HasVideoRows));
        Raise(nameof(HasAudioRows));
        Raise(nameof(HasSubtitles));
        Raise(nameof(ShowSubtitleSearch));
        Raise(nameof(HasChapters));
        Raise(nameof(MetadataLabel));
        Raise(nameof(HasEntries));
        Raise(nameof(EntriesTitle));
        Raise(nameof(CheckedEntryCount));
        Raise(nameof(SelectedVideoRow));
        Raise(nameof(SelectedAudioRow));
        Raise(nameof(IsAudioSelected));
        Raise(nameof(SubtitlesApply));
        Raise(nameof(SubtitleSummary));
        RaiseSummary();
        Raise(nameof(DownloadText));
        Raise(nameof(CanDownload));
        Raise(nameof(HasPlaylistHint));
        Raise(nameof(WindowTitle));
    }

}
