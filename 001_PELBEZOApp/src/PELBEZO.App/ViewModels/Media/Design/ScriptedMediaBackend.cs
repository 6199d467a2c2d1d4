using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.App.ViewModels.Media.Design;

/// <summary>
/// The media picker's backend for the snapshots: the page extraction is a script each sample sets, and everything
/// else (settings, categories, queues, added downloads, cookie files) is kept in memory. The format list and the
/// file names come from the same Core code the real backend uses.
/// </summary>
public sealed class ScriptedMediaBackend : IMediaPickerBackend
{
    private const string DownloadsFolder = @"C:\Users\Dana\Downloads";

    /// <summary>The real option builder; it only sorts the formats it is given.</summary>
    private static readonly MediaService Formats = new(new ScriptedComponentManager(),
        new SettingsService(new AppPaths(Path.Combine(Path.GetTempPath(), "pelbezo-samples"))));

    private readonly Dictionary<string, IReadOnlyList<NetscapeCookie>> _cookieFiles = new(StringComparer.OrdinalIgnoreCase);
    private int _cookieFileCount;

    public MediaSettings Media { get; init; } = new();

    /// <summary>What a single page (or one entry of it) yields.</summary>
    public Func<string, MediaExtractOptions, int?, CancellationToken, Task<MediaInfo>>? Extract { get; init; }

    /// <summary>What a playlist yields; entries go to the callback as they are listed.</summary>
    public Func<string, MediaExtractOptions, Action<PlaylistEntry>, CancellationToken, Task<PlaylistInfo>>? ExtractPlaylist { get; init; }

    /// <summary>The browser's cookies for a page; null is no extension connected.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>? CookieProvider { get; init; }

    public IReadOnlyList<CategoryChoice> Categories { get; init; } = [new("General", "General")];

    /// <summary>Requests the download list turns away, as it does an address or folder it cannot use.</summary>
    public Func<NewDownloadRequest, bool>? RejectAdd { get; set; }

    public bool LicenseAllowsDownloads { get; set; } = true;

    public bool ShowProgressWindow { get; init; }

    /// <summary>The downloads added so far, oldest first.</summary>
    public List<DownloadItem> Added { get; } = [];

    /// <summary>The queues started so far, oldest first.</summary>
    public List<string> StartedQueues { get; } = [];

    public void UpdateMedia(Action<MediaSettings> update) => update(Media);

    public string DefaultFolder(bool audioOnly) =>
        string.IsNullOrWhiteSpace(Media.Folder) ? CategoryFolder(audioOnly ? "Music" : "Video") : Media.Folder;

    public bool IsPlaylistUrl(string url) => MediaUrlClassifier.IsPlaylistUrl(url);

    public bool NamesSingleVideo(string url) => MediaUrlClassifier.GetYouTubeVideoId(url) is not null;

    /// <summary>Without a script the page holds no media, as yt-dlp says of an address it does not know.</summary>
    public Task<MediaInfo> ExtractAsync(string url, MediaExtractOptions options, int? entryIndex, CancellationToken ct) =>
        Extract?.Invoke(url, options, entryIndex, ct) ?? Task.FromException<MediaInfo>(Unsupported(url));

    public Task<PlaylistInfo> ExtractPlaylistAsync(string url, MediaExtractOptions options, Action<PlaylistEntry> onEntry,
        CancellationToken ct) =>
        ExtractPlaylist?.Invoke(url, options, onEntry, ct) ?? Task.FromException<PlaylistInfo>(Unsupported(url));

    private static Exception Unsupported(string url) => MediaErrors.FromYtDlp("ERROR: Unsupported URL: " + url).ToException();

    public IReadOnlyList<QualityOption> BuildQualityOptions(MediaInfo info, string container) =>
        Formats.BuildQualityOptions(info, container);

    public string BuildFileName(MediaRequest request) => Formats.BuildFileName(request);

    public string CategoryFolder(string categoryKey) =>
        categoryKey == "General" ? DownloadsFolder : Path.Combine(DownloadsFolder, categoryKey);

    /// <summary>The folders of the downloads added here, newest first.</summary>
    public IReadOnlyList<string> RecentFolders =>
        Added.AsEnumerable().Reverse().Select(i => i.SaveDirectory).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>A steady 182 GB free, whatever the folder.</summary>
    public Task<long?> FreeSpaceAsync(string folder, CancellationToken ct) => Task.FromResult<long?>(195_421_011_968L);

    public IReadOnlyList<QueueChoice> Queues { get; init; } =
        [new("main", "Main download queue"), new("sync", "Synchronization queue"), new("night", "Night downloads")];

    /// <summary>Adds the download to the in-memory list; a rejected request throws as the real list does.</summary>
    public DownloadItem Add(NewDownloadRequest request, bool start)
    {
        if (RejectAdd?.Invoke(request) == true)
            throw new InvalidOperationException("The download list did not take " + (request.FileName ?? request.Url) + ".");
        var item = new DownloadItem
        {
            Url = request.Url,
            Kind = request.Kind,
            FileName = request.FileName ?? "",
            Category = request.Category ?? "General",
            SaveDirectory = request.SaveDirectory ?? CategoryFolder(request.Category ?? "General"),
            QueueId = request.QueueId,
            Media = request.Media,
            Status = start ? DownloadStatus.Starting : DownloadStatus.Queued,
        };
        Added.Add(item);
        return item;
    }

    public void StartQueue(string queueId) => StartedQueues.Add(queueId);

    /// <summary>Keeps the cookies under a file name of their own; no file is written.</summary>
    public string WriteCookies(IReadOnlyList<NetscapeCookie> cookies)
    {
        var path = Path.Combine(Path.GetTempPath(), "pelbezo-samples", $"picker-{++_cookieFileCount}.txt");
        _cookieFiles[path] = cookies;
        return path;
    }

    public string? CloneCookies(string? source) =>
        source is not null && _cookieFiles.TryGetValue(source, out var cookies) ? WriteCookies(cookies) : null;

    public void DeleteCookies(string? path)
    {
        if (path is not null) _cookieFiles.Remove(path);
    }
}
