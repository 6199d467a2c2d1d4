using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Media;

/// <summary>What the download flow, the browser's formats menu and the clipboard need of the media service.</summary>
public interface IMediaService
{
    /// <summary>Whether an address is a media page (yt-dlp's job) rather than a file (the HTTP engine's).</summary>
    bool IsMediaPageUrl(string url);

    Task<MediaInfo> ExtractAsync(string url, MediaExtractOptions options, CancellationToken ct);

    IReadOnlyList<QualityOption> BuildQualityOptions(MediaInfo info, string container = "mp4");
}

/// <summary>
/// Media pages through yt-dlp: reads a page's formats (<c>-J</c>), lists playlists as they stream in
/// (<c>--flat-playlist</c>), builds the picker's rows and file names, and downloads a chosen media request
/// with FFmpeg passed for merging. yt-dlp's failures come back as exceptions that carry a
/// <see cref="MediaErrorReason"/>.
/// </summary>
public sealed partial class MediaService : IMediaService
{
    /// <summary>Sites whose pages are media pages: addresses there go to yt-dlp, not to the file engine.</summary>
    private static readonly string[] MediaHosts =
    [
        "youtube.com", "youtu.be", "youtube-nocookie.com", "vimeo.com", "dailymotion.com", "dai.ly", "twitch.tv",
        "tiktok.com", "instagram.com", "facebook.com", "fb.watch", "x.com", "twitter.com", "reddit.com", "v.redd.it",
        "soundcloud.com", "bandcamp.com", "bilibili.com", "b23.tv", "nicovideo.jp", "rumble.com", "odysee.com",
        "streamable.com", "vk.com", "vkvideo.ru", "ok.ru", "mixcloud.com", "bitchute.com", "kick.com", "threads.net",
        "pinterest.com", "tumblr.com", "imgur.com", "9gag.com", "ted.com", "coub.com", "peertube.tv",
    ];

    private readonly IComponentManager _components;
    private readonly SettingsService _settings;

    public MediaService(IComponentManager components, SettingsService settings)
    {
        _components = components;
        _settings = settings;
    }

    public bool IsMediaPageUrl(string url)
    {
        if (!MediaUrlClassifier.TryParse(url, out var uri)) return false;
        if (MediaUrlClassifier.IsStreamManifestUrl(url)) return true;
        var host = uri.Host.ToLowerInvariant();
        return MediaHosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal));
    }

    public async Task<MediaInfo> ExtractAsync(string url, MediaExtractOptions options, CancellationToken ct)
    {
        var args = CommonArgs(options);
        args.Add(options.NoPlaylist ? "--no-playlist" : "--yes-playlist");
        args.Add("-J");
        return await ExtractInfoAsync(url, args, null, ct).ConfigureAwait(false);
    }

    /// <summary>One video of a multi-video page (1-based), read alone: no listing of the others first.</summary>
    public async Task<MediaInfo> ExtractEntryAsync(string url, MediaExtractOptions options, int entryIndex, CancellationToken ct)
    {
        var args = CommonArgs(options);
        args.AddRange(["--yes-playlist", "--playlist-items", entryIndex.ToString(CultureInfo.InvariantCulture), "-J"]);
        return await ExtractInfoAsync(url, args, entryIndex, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists a playlist flat, handing each entry to <paramref name="onEntry"/> as yt-dlp prints it, so a long
    /// playlist fills the list while it is still being read. A single video comes back as a playlist of one.
    /// </summary>
    public async Task<PlaylistInfo> ExtractPlaylistAsync(string url, MediaExtractOptions options, Action<PlaylistEntry>? onEntry,
        IProgress<int>? progress, CancellationToken ct)
    {
        var exe = YtDlp();
        var args = CommonArgs(options);
        args.AddRange(["--yes-playlist", "--flat-playlist", "-j", "--", url]);
        var playlist = new PlaylistInfo { WebpageUrl = url };
        var result = await YtDlpProcess.RunAsync(exe, args, line =>
        {
            if (!line.StartsWith('{')) return;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                var entry = MediaJson.ParseEntry(e, playlist.Entries.Count + 1);
                if (playlist.Entries.Count == 0)
                {
                    playlist.Id = MediaJson.Str(e, "playlist_id");
                    playlist.Title = MediaJson.Str(e, "playlist_title") ?? MediaJson.Str(e, "playlist");
                    playlist.Uploader = MediaJson.Str(e, "playlist_uploader") ?? MediaJson.Str(e, "playlist_channel");
                    playlist.Extractor = MediaJson.Str(e, "extractor_key") ?? MediaJson.Str(e, "ie_key");
                    playlist.TotalCount = MediaJson.Int(e, "playlist_count") ?? MediaJson.Int(e, "n_entries");
                }
                if (entry.Url.Length == 0) entry.Url = url;
                playlist.Entries.Add(entry);
                onEntry?.Invoke(entry);
                progress?.Report(playlist.Entries.Count);
            }
            catch (JsonException ex)
            {
                Log.Warn("yt-dlp printed a playlist line that is not JSON", ex);
            }
        }, ct).ConfigureAwait(false);
        if (result.ExitCode != 0 && playlist.Entries.Count == 0) throw YtDlpProcess.Failure(result);
        playlist.TotalCount ??= playlist.Entries.Count;
        return playlist;
    }

    public IReadOnlyList<QualityOption> BuildQualityOptions(MediaInfo info, string container = "mp4") =>
        MediaQuality.BuildOptions(info, container);

    public string BuildFileName(MediaRequest request) => MediaFileNames.Build(request, null);

    /// <summary>
    /// Runs a Kind Media download: yt-dlp fetches the chosen tracks into the item's folder, FFmpeg merges or
    /// converts them, and the item follows along (bytes, speed, then Processing). On success the item names
    /// the finished file, whose extension is what yt-dlp produced; on failure the item carries the reason.
    /// </summary>
    internal async Task RunAsync(DownloadItem item, Action<DownloadItem> changed, CancellationToken ct)
    {
        var media = item.Media
            ?? throw new MediaError(MediaErrorReason.NoMedia, "The media download has no media details.", null).ToException();
        item.Status = DownloadStatus.Connecting;
        changed(item);
        try
        {
            var reported = DateTime.MinValue;
            var file = await DownloadAsync(media, item, p =>
            {
                item.Status = p.Processing ? DownloadStatus.Processing : DownloadStatus.Downloading;
                item.ProcessingProgress = -1;
                item.DownloadedBytes = item.LiveDownloaded = p.Downloaded;
                if (p.Total > 0) item.TotalBytes = p.Total;
                item.Speed = p.Speed;
                item.EtaSeconds = p.EtaSeconds;
                // yt-dlp prints many lines a second; the list needs a few.
                if (p.Processing || DateTime.UtcNow - reported > TimeSpan.FromMilliseconds(250))
                {
                    reported = DateTime.UtcNow;
                    changed(item);
                }
            }, ct).ConfigureAwait(false);
            item.FileName = Path.GetFileName(file);
            item.TotalBytes = item.DownloadedBytes = item.LiveDownloaded = new FileInfo(file).Length;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var reason = MediaErrors.ReasonOf(ex);
            item.ErrorReason = reason == MediaErrorReason.Unknown ? null : reason;
            throw;
        }
    }

    /// <summary>Downloads a media request where the item says and returns the finished file.</summary>
    private async Task<string> DownloadAsync(MediaRequest media, DownloadItem item, Action<MediaDownloadProgress> progress, CancellationToken ct)
    {
        var exe = YtDlp();
        Directory.CreateDirectory(item.SaveDirectory);
        var all = CommonArgs(new MediaExtractOptions { CookiesFile = media.CookiesFile, Referrer = item.Referrer });
        // A sniffed stream is often served only with the headers the browser sent for it.
        if (!string.IsNullOrWhiteSpace(item.UserAgent)) all.AddRange(["--user-agent", item.UserAgent]);
        foreach (var (name, value) in item.Headers ?? []) all.AddRange(["--add-header", name + ":" + value]);
        all.AddRange(DownloadArgs(media, item.SaveDirectory, item.FileName, item.SpeedLimit));
        all.AddRange(["--", media.PageUrl]);

        string? output = null;
        long done = 0, lastDownloaded = 0, lastTotal = 0;
        var result = await YtDlpProcess.RunAsync(exe, all, line =>
        {
            if (line.StartsWith(FileMarker, StringComparison.Ordinal))
            {
                output = line[FileMarker.Length..].Trim();
            }
            else if (ProgressLine().Match(line) is { Success: true } m)
            {
                var downloaded = ParseLong(m.Groups["done"].Value);
                var total = ParseLong(m.Groups["total"].Value) is > 0 and var t ? t : ParseLong(m.Groups["estimate"].Value);
                // A new track starts from zero: the previous track's bytes stay counted.
                if (downloaded < lastDownloaded) done += Math.Max(lastDownloaded, lastTotal);
                lastDownloaded = downloaded;
                lastTotal = total;
                var speed = double.TryParse(m.Groups["speed"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0;
                var eta = double.TryParse(m.Groups["eta"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var e) ? e : -1;
                // A finished track is followed by FFmpeg's work (merge, conversion, embedding) or by the next track.
                var finished = m.Groups["status"].Value == "finished";
                progress(new MediaDownloadProgress(done + downloaded, total > 0 ? done + total : -1, finished ? 0 : speed, finished ? -1 : eta, finished));
            }
        }, ct).ConfigureAwait(false);

        if (result.ExitCode != 0) throw YtDlpProcess.Failure(result);
        if (output is null || !File.Exists(output))
            throw new MediaError(MediaErrorReason.NoMedia, "yt-dlp finished without writing a file.", string.Join('\n', result.Errors.TakeLast(5))).ToException();
        return output;
    }

    private const string FileMarker = "[pelbezo-file] ";

    /// <summary>yt-dlp's arguments for a download: format, container or audio conversion, subtitles, embedding, output and progress lines.</summary>
    private List<string> DownloadArgs(MediaRequest media, string folder, string fileName, long speedLimit)
    {
        var args = new List<string> { "-f", FormatFor(media) };
        if (media.AudioOnly)
        {
            var format = MediaFileNames.ExtensionFor(media);
            args.AddRange(["-x", "--audio-format", format]);
            if (media.AudioBitrateKbps > 0 && format == "mp3")
                args.AddRange(["--audio-quality", media.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture) + "K"]);
        }
        else
        {
            args.AddRange(["--merge-output-format", MediaQuality.NormalizeContainer(media.Container)]);
        }
        if (!media.AudioOnly && media.SubtitleLanguages is { Count: > 0 } languages)
        {
            args.AddRange(["--write-subs", "--write-auto-subs", "--sub-langs", string.Join(',', languages)]);
            if (media.EmbedSubtitles) args.Add("--embed-subs");
        }
        if (media.EmbedThumbnail) args.Add("--embed-thumbnail");
        if (media.EmbedMetadata) args.Add("--embed-metadata");
        if (media.EntryIndex is { } entry)
            args.AddRange(["--yes-playlist", "--playlist-items", entry.ToString(CultureInfo.InvariantCulture)]);
        else
            args.Add("--no-playlist");
        if (speedLimit > 0) args.AddRange(["-r", speedLimit.ToString(CultureInfo.InvariantCulture)]);

        var stem = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(fileName) ? BuildFileName(media) : fileName);
        // yt-dlp's output template treats % as a field marker.
        args.AddRange(["-o", Path.Combine(folder, stem.Replace("%", "%%", StringComparison.Ordinal)) + ".%(ext)s"]);
        args.AddRange(["--no-mtime", "--newline", "--progress",
            "--progress-template", "download:[pelbezo] %(progress.status)s %(progress.downloaded_bytes)s %(progress.total_bytes)s %(progress.total_bytes_estimate)s %(progress.speed)s %(progress.eta)s",
            "--print", "after_move:" + FileMarker + "%(filepath)s"]);
        return args;
    }

    /// <summary>
    /// The <c>-f</c> value: the chosen format ids when the picker gave them (falling back to the selector,
    /// since ids can expire between choosing and downloading), else the selector.
    /// </summary>
    internal static string FormatFor(MediaRequest media)
    {
        var container = MediaQuality.NormalizeContainer(media.Container);
        var selector = string.IsNullOrWhiteSpace(media.FormatSelector)
            ? MediaQuality.SelectorFor(media.PreferredQuality, container, media.AudioOnly)
            : media.FormatSelector!;
        if (media.AudioOnly)
            return media.AudioFormatId is { Length: > 0 } audio ? audio + "/" + selector : selector;
        if (media.VideoFormatId is { Length: > 0 } video)
            return (media.AudioFormatId is { Length: > 0 } a ? video + "+" + a : video) + "/" + selector;
        return selector;
    }

    private async Task<MediaInfo> ExtractInfoAsync(string url, List<string> args, int? entryIndex, CancellationToken ct)
    {
        var exe = YtDlp();
        args.AddRange(["--", url]);
        var result = await YtDlpProcess.RunAsync(exe, args, null, ct).ConfigureAwait(false);
        var json = result.Output.Trim();
        if (result.ExitCode != 0 || json.Length == 0 || json == "null") throw YtDlpProcess.Failure(result);
        try
        {
            using var doc = JsonDocument.Parse(json);
            return MediaJson.ParseInfo(doc.RootElement, entryIndex);
        }
        catch (JsonException ex)
        {
            Log.Warn("yt-dlp's answer is not JSON", ex);
            throw new MediaError(MediaErrorReason.ExtractorFailed, "yt-dlp's answer could not be read.", ex.Message).ToException();
        }
    }

    /// <summary>Arguments every run shares: no user config, plain output, the session cookies, the referring page, and the helper programs.</summary>
    private List<string> CommonArgs(MediaExtractOptions options)
    {
        var args = new List<string> { "--ignore-config", "--no-colors" };
        if (!string.IsNullOrWhiteSpace(options.CookiesFile) && File.Exists(options.CookiesFile))
            args.AddRange(["--cookies", options.CookiesFile]);
        if (!string.IsNullOrWhiteSpace(options.Referrer))
            args.AddRange(["--referer", options.Referrer]);
        if (_components.GetPath(ComponentKind.Ffmpeg) is { } ffmpeg)
            args.AddRange(["--ffmpeg-location", ffmpeg]);
        if (_settings.Current.Media.UseDeno && _components.GetPath(ComponentKind.Deno) is { } deno)
            args.AddRange(["--js-runtimes", "deno:" + deno]);
        return args;
    }

    private string YtDlp() => _components.GetPath(ComponentKind.YtDlp)
        ?? throw new MediaError(MediaErrorReason.ComponentsMissing, "yt-dlp is not installed.", null).ToException();

    private static long ParseLong(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? (long)value : 0;

    [GeneratedRegex(@"^\[pelbezo\] (?<status>\S+) (?<done>\S+) (?<total>\S+) (?<estimate>\S+) (?<speed>\S+) (?<eta>\S+)$")]
    private static partial Regex ProgressLine();
}

/// <summary>One progress report of a media download: bytes of all its tracks, speed (bytes/s), seconds left (-1 unknown), and whether FFmpeg is now merging or converting.</summary>
internal readonly record struct MediaDownloadProgress(long Downloaded, long Total, double Speed, double EtaSeconds, bool Processing);
