/*
 * Covers the stream mode and the final hand-off of every mode. ShowStreams lists the captured http
 * or https streams, or the manifest address itself, and BuildStreamRequest turns the chosen one
 * into a download. DownloadAsync checks the folder and the license, builds the pending list for
 * the mode, and assigns queue and category. It then waits for the merge helper and adds the
 * requests on a worker thread through AddAll. Back on the UI thread, it starts a chosen queue,
 * reports full or partial failure, saves sticky choices through RememberChoices, and asks the
 * window to close. The single-mode builders, the quality carry-over between entries and the label
 * rules are here too.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

public sealed partial class MediaPickerViewModel
{
    // ------------------------------------------------------------------ sniffed streams

    public ObservableCollection<StreamRowViewModel> StreamRows { get; } = [];

    /// <summary>
    /// Null is ignored in the setter; a new choice renames the file after the stream.
    /// </summary>
    private StreamRowViewModel? _selectedStream;
    public StreamRowViewModel? SelectedStream
    {
        get => _selectedStream;
        set
        {
            if (value is null || !Set(ref _selectedStream, value)) return;
            RaiseSummary();
            Raise(nameof(IsAccelerated));
            Raise(nameof(CanDownload));
            UpdateFileName();
        }
    }

    /// <summary>yt-dlp could not read the page; only the captured streams are offered.</summary>
    private bool _streamsFallback;
    public bool StreamsFallback { get => _streamsFallback; private set => Set(ref _streamsFallback, value); }

    /// <summary>A readable reason goes under the folder; unusable folders never reach the manager.</summary>
    private string? _folderError;
    public string? FolderError
    {
        get => _folderError;
        private set
        {
            if (Set(ref _folderError, value)) Raise(nameof(HasFolderError));
        }
    }
    public bool HasFolderError => _folderError is not null;

    private bool _isAddingDownloads;
    /// <summary>
    /// The running add; Dispose waits on it before deleting cookie files.
    /// </summary>
    private Task? _addTask;
    /// <summary>
    /// Set from the click until the backend is done, so a second click cannot
    /// start a second batch.
    /// </summary>
    public bool IsAddingDownloads
    {
        get => _isAddingDownloads;
        private set
        {
            if (!Set(ref _isAddingDownloads, value)) return;
            Raise(nameof(CanDownload));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <param name="fallback">Captured streams offered after yt-dlp failed.</param>
    private void ShowStreams(bool fallback)
    {
        // Cancels any running load before the lists are replaced.
        Restart();
        ClearError();
        ResetSingle();
        ResetPlaylist();

        // Captured streams that are not absolute http or https addresses are left out.
        var streams = _request.Streams is { Count: > 0 } list
            ? list.Where(s => Uri.TryCreate(s.Url, UriKind.Absolute, out var u) &&
                (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)).ToList()
            : [];
        // Sniffing may have found nothing; a manifest address is itself the stream.
        if (streams.Count == 0 && MediaUrlClassifier.IsStreamManifestUrl(_pageUrl))
            streams.Add(new SniffedStream
            {
                Url = _pageUrl,
                Kind = _pageUrl.Contains(".mpd", StringComparison.OrdinalIgnoreCase) ? "dash" : "hls",
            });

        StreamRows.Clear();
        // The descending sorts put true first: adaptive master playlists, then other adaptive
        // streams, then taller, then larger. Unknown height or size counts as 0.
        foreach (var row in streams
            .Select(s => new StreamRowViewModel(s))
            // Master playlists first, then adaptive variants, then progressive by size.
            .OrderByDescending(r => r.IsAdaptive && r.Url.Contains("master", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(r => r.IsAdaptive)
            .ThenByDescending(r => r.Height ?? 0)
            .ThenByDescending(r => r.Stream.Size ?? 0))
            StreamRows.Add(row);

        Mode = PickerMode.Streams;
        Title = !string.IsNullOrWhiteSpace(_request.Title) ? _request.Title! : SiteName;
        Channel = SiteName;
        StreamsFallback = fallback;
        ApplyDefaultFolder(audio: false);
        // Cleared so the setter treats the first row as a change and names the file after it.
        _selectedStream = null;
        if (StreamRows.Count > 0) SelectedStream = StreamRows[0];

        // No usable stream ends in the no-formats error.
        if (StreamRows.Count == 0)
        {
            ShowError(() => PickerError.From(MediaErrorReason.NoFormats, SiteName, _usedSignIn));
            return;
        }

        State = PickerState.Ready;
        RaiseSummary();
        Raise(nameof(CanDownload));
        Raise(nameof(WindowTitle));
    }

    private MediaRequest StreamRequestForName(StreamRowViewModel row)
    {
        // Defaults to an mp4 video; WebM and MKV change only the container, and MP3 and M4A make
        // it audio-only.
        var media = new MediaRequest { PageUrl = row.Url, Title = Title, Container = "mp4" };
        switch (row.Container)
        {
            case "WebM": media.Container = "webm"; break;
            case "MKV": media.Container = "mkv"; break;
            case "MP3": media.AudioOnly = true; media.AudioFormat = "mp3"; break;
            case "M4A": media.AudioOnly = true; media.AudioFormat = "m4a"; break;
        }
        return media;
    }

    private NewDownloadRequest BuildStreamRequest()
    {
        var row = SelectedStream ?? throw new InvalidOperationException("No stream selected.");
        var media = StreamRequestForName(row);
        // Only the selected stream goes with the download.
        media.SniffedStreams = [row.Stream];
        media.EmbedThumbnail = false;
        media.EmbedMetadata = EmbedMetadata;
        media.QualityLabel = string.Join(" · ", new[] { row.Kind, row.Quality }.Where(x => x.Length > 0));
        return new NewDownloadRequest
        {
            Url = row.Url,
            Kind = DownloadKind.Media,
            Referrer = _request.Referrer ?? (_pageUrl != row.Url ? _pageUrl : null),
            UserAgent = _request.UserAgent,
            FileName = FileName.Trim(),
            SaveDirectory = Folder.Trim(),
            Description = SiteName + " · " + media.QualityLabel,
            KnownSize = row.Stream.Size is > 0 ? row.Stream.Size : null,
            Media = media,
            Source = _request.Source,
            Headers = ReplayHeaders(),
        };
    }

    // ------------------------------------------------------------------ downloading

    private async Task DownloadAsync(bool start, string? queueId)
    {
        // Checked again because the command may run after the state changed.
        if (!CanDownload) return;
        // The folder must be fully qualified, and the reason is shown under the field instead of
        // an error card.
        if (!IsUsableFolder(Folder))
        {
            FolderError = Loc.Get("S.Media.FolderInvalid");
            return;
        }
        FolderError = null;
        // An expired license is reported without leaving the ready state.
        if (!_backend.LicenseAllowsDownloads)
        {
            ShowError(PickerError.LicenseExpired, errorState: false);
            return;
        }

        List<PendingDownload> pending;
        try
        {
            // All three builders throw InvalidOperationException when their selection is missing,
            // and that is caught below.
            pending = Mode switch
            {
                PickerMode.Playlist => BuildPlaylistRequests(),
                PickerMode.Streams => [new PendingDownload(BuildStreamRequest())],
                _ => BuildSingleRequests(),
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            Log.Warn("The picker could not build the download request", ex);
            // Captured for the error factory, which runs again on a language change.
            string failureDetail = ex.Message;
            ShowError(() => PickerError.AddFailed(failureDetail), errorState: false);
            return;
        }
        // An empty list, such as when no checked entry had a usable address, ends without any
        // message.
        if (pending.Count == 0) return;
        if (Error is not null) ClearError();

        string? startQueue = null;
        // A playlist started into a chosen queue goes into that queue, and the queue is started
        // after adding instead of each download.
        if (start && Mode == PickerMode.Playlist && SelectedQueue is { Id.Length: > 0 } chosen)
        {
            queueId = chosen.Id;
            startQueue = chosen.Id;
        }
        string? category = SelectedCategory?.Key;
        foreach (var job in pending)
        {
            job.Request.QueueId = queueId;
            job.Request.Category = category;
        }

        // Cookies from this picker's own sign-in win over those handed in with the request.
        string? cookiesSource = _ownedCookies ?? _request.CookiesFile;
        // False when a queue will be started, so the downloads are added without starting each
        // one.
        bool addStarted = start && startQueue is null;
        var ct = _lifetime.Token;

        // YouTube serves over 720p as separate tracks that need the merge
        // helper; on the first media download it is fetched here while the
        // picker waits, so every file afterwards merges straight away.
        if (!await EnsureMergeToolAsync(ct))
        {
            if (!_disposed) ShowError(PickerError.ComponentsMissing, errorState: false);
            return;
        }

        IsBusy = true;
        IsAddingDownloads = true;
        BusyText = Loc.Get("S.Media.Adding");
        var requests = pending.Select(p => p.Request).ToList();
        // Adding runs off the UI thread. The token is passed to AddAll instead of Task.Run, so the
        // task always starts and AddAll stops between requests once the picker closes.
        var work = Task.Run(() => AddAll(requests, addStarted, cookiesSource, ct), CancellationToken.None);
        // Kept for Dispose, which defers cookie cleanup until this finishes.
        _addTask = work;
        AddResult result;
        try { result = await work; }
        catch (Exception ex)
        {
            Log.Error("Adding the media downloads failed", ex);
            result = new AddResult([], ex);
        }
        finally
        {
            // Busy flags are cleared even after a failure, so the buttons come back.
            IsBusy = false;
            IsAddingDownloads = false;
        }

        // A closed picker updates nothing more.
        if (_disposed) return;
        // The queue is started here, on the UI thread, once something was added.
        if (result.Added.Count > 0 && startQueue is not null)
        {
            try { _backend.StartQueue(startQueue); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                Log.Warn("Could not start the queue the playlist was added to", ex);
            }
        }

        // With nothing added, the error shows the first failure's message and the window stays
        // open.
        if (result.Added.Count == 0)
        {
            // Nothing was added: the picker stays open and says why.
            string? detail = result.Failure?.Message;
            ShowError(() => PickerError.AddFailed(detail), errorState: false);
            return;
        }
        // Sticky choices are saved as soon as anything was added, including a partial add.
        RememberChoices();
        // Only the jobs that were added run MarkAdded, so their rows and tiles are unticked. A
        // retry then covers just the rest, for example the 3 left after 7 of 10.
        if (result.Added.Count < pending.Count)
        {
            var addedRequests = result.Added.Select(a => a.Request).ToHashSet();
            foreach (var job in pending.Where(p => addedRequests.Contains(p.Request)))
                job.MarkAdded?.Invoke();
            int added = result.Added.Count, total = pending.Count;
            string? detail = result.Failure?.Message;
            ShowError(() => PickerError.AddPartlyFailed(added, total, detail), errorState: false);
            return;
        }

        // The progress window opens for a single started file; a playlist, a
        // batch and a queue are handed over silently.
        if (addStarted && result.Added.Count == 1 && _request.ShowProgressWindow && _backend.ShowProgressWindow)
        {
            try { _services.ShowProgress(result.Added[0].Item.Id); }
            catch (InvalidOperationException ex) { Log.Warn("Could not open the progress window", ex); }
        }
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Makes sure the merge helper is there before any media download is added: waits for the
    /// background fetch and sets it up otherwise. False when it could not be obtained or the
    /// wait was cancelled.
    /// </summary>
    private async ValueTask<bool> EnsureMergeToolAsync(CancellationToken ct)
    {
        // Already there: no busy state is shown.
        if (_services.IsMergeToolReady()) return true;

        IsBusy = true;
        IsAddingDownloads = true;
        BusyText = Loc.Get("S.Media.MergeTool.Waiting");
        // Progress<T> reports on the thread that created it. The text shows received and total
        // bytes and a percent, for example 30 MB of 60 MB as 50 %.
        var progress = new Progress<ComponentProgress>(p =>
        {
            if (_disposed || p.Stage != "download") return;
            BusyText = p.Total > 0
                ? Loc.Format("S.Media.MergeTool.Progress", Loc.Bytes(p.Received), Loc.Bytes(p.Total),
                    Loc.Percent((double)p.Received / p.Total))
                : Loc.Get("S.Media.MergeTool.Waiting");
        });
        try
        {
            // The background fetch is waited for first. Only when it did not provide the helper
            // and the wait was not cancelled is the set-up tried.
            if (await _services.EnsureMergeToolAsync(progress, ct)) return true;
            return !ct.IsCancellationRequested && await _services.SetUpMergeToolAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        finally
        {
            // Cleared here, and DownloadAsync sets both again for the adding step.
            IsBusy = false;
            IsAddingDownloads = false;
        }
    }

    /// <summary>Runs on a worker thread; stops at the first unexpected failure.</summary>
    private AddResult AddAll(IReadOnlyList<NewDownloadRequest> requests, bool start, string? cookiesSource, CancellationToken ct)
    {
        var added = new List<(NewDownloadRequest, DownloadItem)>();
        Exception? failure = null;
        foreach (var request in requests)
        {
            // Cancellation stops before the next request; requests already added stay added.
            if (ct.IsCancellationRequested) break;
            try
            {
                // Each media download gets its own copy of the cookie file, made from the shared
                // source.
                if (request.Media is not null)
                    request.Media.CookiesFile = _backend.CloneCookies(cookiesSource);
                // A caller-supplied AddDownload delegate is used when present; otherwise the
                // backend adds it.
                added.Add((request, _request.AddDownload?.Invoke(request, start) ?? _backend.Add(request, start)));
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Log.Warn($"Could not add a media download ({ex.Message})");
                _backend.DeleteCookies(request.Media?.CookiesFile);
                failure ??= ex;
            }
            catch (Exception ex)
            {
                Log.Error("Adding a media download failed unexpectedly", ex);
                _backend.DeleteCookies(request.Media?.CookiesFile);
                failure ??= ex;
                break;
            }
        }
        return new AddResult(added, failure);
    }

    /// <summary>A fully qualified path; a relative folder would resolve against the process directory.</summary>
    private static bool IsUsableFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // "C:folder" is drive-qualified relative content; GetPathRoot would wrongly certify it.
            return Path.IsPathFullyQualified(folder.Trim()) && folder.Trim().IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>One current video plus every checked entry of a multi-video post.</summary>
    private List<PendingDownload> BuildSingleRequests()
    {
        var info = _info ?? throw new InvalidOperationException("No media information.");
        var option = _selectedRow?.Option ?? throw new InvalidOperationException("No quality selected.");
        // A lone video gives one download using the typed file name and the selected option.
        if (!HasEntries)
            return new List<PendingDownload>(1) { new(Wrap(BuildMediaRequest(info, option, null), FileName, option)) };

        var list = new List<PendingDownload>();
        // Ticked tiles with video, in entry order.
        foreach (var tile in Entries.Where(e => e.IsChecked && !e.HasNoVideo).OrderBy(e => e.Index))
        {
            // The tile on screen uses the selected option and the file name from the field.
            if (tile.IsCurrent)
            {
                list.Add(new(Wrap(BuildMediaRequest(info, option, tile.Index), FileName, option),
                    () => tile.IsChecked = false));
                continue;
            }
            var entryInfo = tile.Info;
            // A tile that was read gets the nearest equivalent of the chosen quality and its own
            // file name.
            var entryOption = entryInfo is null ? null : EquivalentOption(entryInfo, option);
            if (entryInfo is not null && entryOption is not null)
            {
                var media = BuildMediaRequest(entryInfo, entryOption, tile.Index);
                list.Add(new(Wrap(media, EntryFileName(tile, media), entryOption),
                    () => tile.IsChecked = false));
                continue;
            }
            // The entry was never read: a format selector stands in for the format ids.
            var fallback = BuildMediaRequest(info, option, tile.Index);
            fallback.FormatSelector = MediaQuality.SelectorFor(
                option.Height > 0 ? option.Height.ToString(CultureInfo.InvariantCulture) : null,
                option.Container, option.Kind == "audio");
            fallback.VideoFormatId = fallback.AudioFormatId = null;
            // The title gets the entry number, so entry 3 is named "Title (3)".
            fallback.Title = $"{info.Title} ({tile.Index.ToString(CultureInfo.InvariantCulture)})";
            fallback.ThumbnailUrl = fallback.MediaId = null;
            list.Add(new(Wrap(fallback, _backend.BuildFileName(fallback), option),
                () => tile.IsChecked = false));
        }
        return list;
    }

    /// <summary>
    /// The edited name survives switching entries: the part the user typed is kept and the
    /// extension follows the entry's own quality.
    /// </summary>
    private string EntryFileName(EntryTileViewModel tile, MediaRequest request)
    {
        // A typed "Trip.mp4" with a default name of "Clip 2.mkv" gives "Trip.mkv". Without a typed
        // name the default is used.
        string defaultName = _backend.BuildFileName(request);
        string edited = tile.EditedFileName is { Length: > 0 } s ? Path.GetFileNameWithoutExtension(s).Trim() : "";
        return edited.Length > 0 ? edited + Path.GetExtension(defaultName) : defaultName;
    }

    /// <summary>
    /// The chosen quality, carried to another entry: the same height for video,
    /// the same format for audio, the best the entry offers below it otherwise.
    /// </summary>
    private QualityOption? EquivalentOption(MediaInfo info, QualityOption chosen)
    {
        var all = _backend.BuildQualityOptions(info, ContainerCode);
        // Audio: same format and bitrate, then same format, then any audio option.
        if (chosen.Kind == "audio")
            return all.FirstOrDefault(o => o.Kind == "audio" && o.AudioFormat == chosen.AudioFormat &&
                    o.AudioBitrateKbps == chosen.AudioBitrateKbps)
                ?? all.FirstOrDefault(o => o.Kind == "audio" && o.AudioFormat == chosen.AudioFormat)
                ?? all.FirstOrDefault(o => o.Kind == "audio");
        var video = all.Where(o => o.Kind == "video").ToList();
        // Video: same height and HDR, then the first option no taller, then the last video option
        // in list order. Frame rate is not compared here.
        return video.FirstOrDefault(o => o.Height == chosen.Height && o.IsHdr == chosen.IsHdr)
            ?? video.FirstOrDefault(o => o.Height <= chosen.Height)
            ?? video.LastOrDefault();
    }

    /// <summary>The media part of a download for one entry and quality.</summary>
    private MediaRequest BuildMediaRequest(MediaInfo info, QualityOption option, int? entryIndex)
    {
        bool audio = option.Kind == "audio";
        // Audio downloads carry no subtitles.
        var subtitles = audio ? new List<string>() : SubtitleRows.Where(r => r.IsChecked).Select(r => r.Code).ToList();
        var settings = _backend.Media;

        return new MediaRequest
        {
            PageUrl = _pageUrl,
            Title = string.IsNullOrWhiteSpace(info.Title) ? Title : info.Title,
            Uploader = info.Channel ?? info.Uploader,
            ThumbnailUrl = info.ThumbnailUrl,
            Extractor = info.Extractor,
            MediaId = info.Id,
            DurationSeconds = info.Duration,
            VideoFormatId = audio ? null : option.VideoFormatId,
            AudioFormatId = option.AudioFormatId,
            QualityLabel = QualityLabelFor(option),
            Container = audio ? ContainerCode : option.Container,
            AudioOnly = audio,
            AudioFormat = audio ? (option.AudioFormat ?? settings.AudioFormat) : settings.AudioFormat,
            AudioBitrateKbps = audio ? option.AudioBitrateKbps : settings.AudioBitrateKbps,
            SubtitleLanguages = subtitles,
            // Embedding needs at least one chosen language.
            EmbedSubtitles = !audio && subtitles.Count > 0 && EmbedSubtitles,
            EmbedThumbnail = EmbedThumbnail,
            EmbedMetadata = EmbedMetadata,
            SniffedStreams = _request.Streams is { Count: > 0 } s ? [.. s] : null,
            EntryIndex = entryIndex,
        };
    }

    /// <summary>Video rows carry height and fps; audio rows the format and bitrate.</summary>
    private static string QualityLabelFor(QualityOption option)
    {
        // Audio labels are the format name, with " · 192 kbps" added when a bitrate is known.
        if (option.Kind == "audio")
        {
            string name = MediaText.AudioFormatName(option.AudioFormat);
            return option.AudioBitrateKbps > 0
                ? $"{name} · {option.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture)} kbps"
                : name;
        }
        // Frame rate is added only above 32 after rounding. 1080 at 59.94 fps gives "1080p60",
        // 1080 at 30 fps gives "1080p", and height 0 uses the option's own label.
        string s = option.Height > 0
            ? option.Height.ToString(CultureInfo.InvariantCulture) + "p" + (Math.Round(option.Fps) > 32 ? Math.Round(option.Fps).ToString(CultureInfo.InvariantCulture) : "")
            : option.Label;
        if (option.IsHdr) s += " HDR";
        // For example "1080p60 HDR · MKV".
        return s + " · " + option.Container.ToUpperInvariant();
    }

    /// <summary>
    /// Wraps one media request with the page's identity, folder, known size and headers; a
    /// non-positive estimate is sent as no size.
    /// </summary>
    private NewDownloadRequest Wrap(MediaRequest media, string fileName, QualityOption option) => new()
    {
        Url = media.PageUrl,
        Kind = DownloadKind.Media,
        Referrer = _request.Referrer,
        UserAgent = _request.UserAgent,
        FileName = fileName.Trim(),
        SaveDirectory = Folder.Trim(),
        KnownSize = option.EstimatedSize > 0 ? option.EstimatedSize : null,
        Description = SiteName + " · " + media.QualityLabel,
        Media = media,
        Source = _request.Source,
        Headers = ReplayHeaders(),
    };

    /// <summary>The page's request headers, copied for each download.</summary>
    private Dictionary<string, string>? ReplayHeaders()
    {
        // Each download gets its own case-insensitive copy, and no headers gives null.
        var headers = _request.Headers;
        return headers is { Count: > 0 }
            ? new(headers, StringComparer.OrdinalIgnoreCase)
            : null;
    }

    // ------------------------------------------------------------------ sticky choices

    private void RememberChoices()
    {
        // A folder is saved only when the user chose it.
        string? folderChosen = _folderChosen ? Folder.Trim() : null;
        bool containerChanged = ContainerCode != _initialContainer;
        switch (Mode)
        {
            case PickerMode.Single when _selectedRow is { } row:
                var chosen = row.Option;
                // Gathered into a list now: the settings update runs later.
                var chosenSubs = SubtitleRows.Where(r => r.IsChecked)
                    .Select(r => r.Code.EndsWith("-orig", StringComparison.OrdinalIgnoreCase) ? r.Code[..^5] : r.Code)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Copied into locals before the settings callback.
                var subtitlesTouched = _subtitlesTouched;
                bool subtitlesPreselected = _subtitlesPreselected;
                bool embedSubtitles = EmbedSubtitles;
                _backend.UpdateMedia(m =>
                {
                    if (chosen.Kind == "audio")
                    {
                        if (chosen.AudioFormat is not null) m.AudioFormat = chosen.AudioFormat;
                        if (chosen.AudioFormat == "mp3" && chosen.AudioBitrateKbps > 0)
                            m.AudioBitrateKbps = chosen.AudioBitrateKbps;
                    }
                    else
                    {
                        // Only the user's own pick or a higher height becomes the saved cap.
                        if (ShouldRememberHeight(m.PreferredQuality, chosen.Height,
                            chosen.Height != _preselectedHeight))
                            m.PreferredQuality = chosen.Height.ToString(CultureInfo.InvariantCulture);
                        if (containerChanged) m.PreferredContainer = ContainerCode;
                        // Subtitle settings change only when the user touched them. Unticking
                        // everything that was preselected stops embedding but keeps the languages.
                        if (HasSubtitles && subtitlesTouched)
                        {
                            if (chosenSubs.Count > 0)
                            {
                                m.SubtitleLanguages = chosenSubs;
                                m.EmbedSubtitles = embedSubtitles;
                            }
                            else if (subtitlesPreselected)
                            {
                                // The saved languages were pre-selected and then unticked:
                                // keep the languages, stop embedding.
                                m.EmbedSubtitles = false;
                            }
                        }
                    }
                    m.EmbedThumbnail = EmbedThumbnail;
                    m.EmbedMetadata = EmbedMetadata;
                    if (folderChosen is not null) m.Folder = folderChosen;
                });
                break;
            case PickerMode.Playlist when SelectedRule is { } rule:
                // Compared with the rule the picker opened with.
                bool ruleChanged = rule.Key != _initialRuleKey;
                _backend.UpdateMedia(m =>
                {
                    if (rule.IsAudio)
                    {
                        // Only a changed rule becomes the saved audio format.
                        if (ruleChanged)
                        {
                            m.AudioFormat = rule.AudioFormat!;
                            if (rule.AudioBitrateKbps > 0) m.AudioBitrateKbps = rule.AudioBitrateKbps;
                        }
                    }
                    else
                    {
                        // Only a rule change is sticky, not every video: otherwise a
                        // single download of a 2160p video would cap a playlist at 2160p
                        // next time too.
                        if (ruleChanged && !IsAudioPreference(m.PreferredQuality)) m.PreferredQuality = rule.Key;
                        if (containerChanged)
                            m.PreferredContainer = ContainerCode;
                    }
                    m.EmbedThumbnail = EmbedThumbnail;
                    m.EmbedMetadata = EmbedMetadata;
                    if (folderChosen is not null) m.Folder = folderChosen;
                });
                break;
            default:
                // Stream mode saves only a chosen folder.
                if (folderChosen is not null) _backend.UpdateMedia(m => m.Folder = folderChosen);
                break;
        }
    }

    private static bool IsAudioPreference(string? preference) =>
        string.Equals(preference?.Trim(), "audio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Height becomes the saved cap only when it is the user's own decision — a row was
    /// clicked — or when it raises the cap outright.
    /// </summary>
    internal static bool ShouldRememberHeight(string? stored, int height, bool userChanged)
    {
        // A height of 0 or less, or a saved "audio" preference, is never replaced.
        if (height <= 0 || IsAudioPreference(stored)) return false;
        if (userChanged) return true;
        // Without a user change, only raising a numeric cap saves it. "720" with 1080 saves,
        // "1080" with 720 does not, and a non-numeric value such as "best" never does.
        return int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && height > value;
    }
}
