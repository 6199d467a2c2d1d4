using Pelbezo.App.Localization;
using Pelbezo.Core;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// The app's real <see cref="IMediaPickerBackend"/>: wraps the shared media service and the
/// download pipeline.
/// </summary>
public sealed class CoreMediaPickerBackend : IMediaPickerBackend
{
    /// <summary>
    /// Upper bound on RecentFolders; the loop stops as soon as the list holds this many entries.
    /// </summary>
    private const int MaxRecentFolders = 10;

    private readonly MediaService _media;
    private readonly IDownloadManager _downloads;
    private readonly IQueueManager _queues;
    private readonly SettingsService _settings;
    private readonly AppPaths _paths;
    private readonly ILicenseService _license;

    // A provider, not a captured function: the extension bridge may be wired in AFTER this
    // backend is built, so capturing the function at construction could stay null forever and
    // every browser download would be sent out without its session.
    private readonly Func<Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>?> _cookieProvider;

    public CoreMediaPickerBackend(MediaService media, IDownloadManager downloads,
        IQueueManager queues, SettingsService settings, AppPaths paths, ILicenseService license,
        Func<Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>?> cookieProvider)
    {
        _media = media;
        _downloads = downloads;
        _queues = queues;
        _settings = settings;
        _paths = paths;
        _license = license;
        _cookieProvider = cookieProvider;
    }

    /// <summary>The backend backed by the running app's host.</summary>
    public static CoreMediaPickerBackend FromApp()
    {
        // AppHost.State.CookieProvider is read inside the lambda, so each call sees whatever
        // bridge is set at that moment, not the one set when the backend was built.
        var core = AppHost.Core;
        return new CoreMediaPickerBackend(core.Media, core.Downloads, core.Queues,
            core.Settings, core.Paths, core.License, () => AppHost.State.CookieProvider);
    }

    public MediaSettings Media => _settings.Current.Media;

    public void UpdateMedia(Action<MediaSettings> update)
    {
        // The change is applied to the current settings object before saving. If the save fails,
        // it is only logged, so the change stays in effect for this session but is not on disk.
        update(_settings.Current.Media);
        // Saved only when it was ASKED for: downloading something must not write settings.json.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Could not save the media settings", ex);
        }
    }

    public bool LicenseAllowsDownloads => _license.CanDownload;
    public bool ShowProgressWindow => _settings.Current.General.ShowProgressWindow;

    public bool IsPlaylistUrl(string url) => MediaUrlClassifier.IsPlaylistUrl(url);

    /// <summary>
    /// Only a URL from which a YouTube video id can be read counts as naming a single video.
    /// </summary>
    public bool NamesSingleVideo(string url) =>
        MediaUrlClassifier.GetYouTubeVideoId(url) is not null;

    public Task<MediaInfo> ExtractAsync(string url, MediaExtractOptions options, int? entryIndex, CancellationToken ct)
    {
        // A playlist that names a video shows that video's formats: extracting one entry has no
        // membership lookup, so it is the instant path. Everything else is the whole URL.
        return entryIndex is { } index
            ? _media.ExtractEntryAsync(url, options, index, ct)
            : _media.ExtractAsync(url, options, ct);
    }

    public Task<PlaylistInfo> ExtractPlaylistAsync(string url, MediaExtractOptions options,
        Action<PlaylistEntry>? onEntry, CancellationToken ct)
    {
        return _media.ExtractPlaylistAsync(url, options, onEntry, null, ct);
    }

    public IReadOnlyList<QualityOption> BuildQualityOptions(MediaInfo info, string container) =>
        _media.BuildQualityOptions(info, container);

    public string BuildFileName(MediaRequest request) => _media.BuildFileName(request);

    public string DefaultFolder(bool audioOnly)
    {
        // An explicit folder for what is being downloaded wins over its category's: that is
        // what destinations exist for, and the category stays "Music"/"Video" regardless.
        var configured = _settings.Current.Media.Folder;
        // A blank or whitespace-only folder counts as unset and falls back to the category's
        // folder.
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        return _downloads.ResolveSaveDirectory(audioOnly ? "Music" : "Video");
    }

    public IReadOnlyList<CategoryChoice> Categories =>
        _settings.Current.Categories.Select(c => new CategoryChoice(c.Key, CategoryName(c))).ToArray();

    internal static string CategoryName(Category c) =>
        // A built-in category's name comes from the active language when one is available;
        // otherwise its own name is used, and its key when it has none.
        c.BuiltIn && Loc.Has("S.Category." + c.Key) ? Loc.Get("S.Category." + c.Key)
        : !string.IsNullOrWhiteSpace(c.Name) ? c.Name : c.Key;

    public string CategoryFolder(string categoryKey) => _downloads.ResolveSaveDirectory(categoryKey);

    public IReadOnlyList<string> RecentFolders
    {
        get
        {
            // Windows paths compare without case, so "D:\Videos" and "d:\videos" are one entry.
            // The newest item's spelling is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            // Newest first, one entry per folder, capped: a list nobody scrolls.
            foreach (var item in _downloads.Items.OrderByDescending(i => i.AddedAt))
            {
                // Spaces and trailing backslashes are stripped before the duplicate check.
                // "D:\Videos\" and "D:\Videos" then share one key, and "E:\" becomes "E:" until it
                // is re-slashed below. Forward slashes are left as they are.
                var folder = item.SaveDirectory?.Trim().TrimEnd('\\');
                if (string.IsNullOrEmpty(folder) || !seen.Add(folder)) continue;
                // A drive ROOT must keep its slash: a folder is a PATH, and `E:` is not one — it
                // is the drive's current directory.
                // Everything else loses the slash: trailing slashes duplicate an entry apiece.
                result.Add(folder.Length == 2 && folder[1] == ':' ? folder + '\\' : folder);
                // One entry is added per pass, so checking for equality is enough to stop at the
                // cap.
                if (result.Count == MaxRecentFolders) break;
            }
            return result;
        }
    }

    /// <summary>
    /// The token only stops the probe from starting; a probe that is already running is not
    /// interrupted.
    /// </summary>
    public Task<long?> FreeSpaceAsync(string folder, CancellationToken ct)
    {
        // On a worker thread: the probe reads the FOLDER's drive (a UNC path included), and
        // this runs on a KEYSTROKE — a stalled network share must not freeze the window.
        return Task.Run(() => FreeSpace(folder), ct);
    }

    /// <summary>
    /// The free space of the folder's own drive — not the app's data drive: a Media download
    /// is a video, and "disk is getting full" must mean the drive the video lands on.
    /// Null when the drive cannot be read; the caller warns only on a number.
    /// </summary>
    internal static long? FreeSpace(string folder)
    {
        try
        {
            // A relative folder resolves against the process's current directory. "D:\Videos\x"
            // has the root "D:\", and "\\server\share\x" has the root "\\server\share". An empty
            // folder throws ArgumentException, which returns null.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);           // normalizes the root: "C:" becomes "C:\"
            // A drive that is not ready (an empty card reader, say) gives null rather than 0, so
            // no "disk full" warning appears for it.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public IReadOnlyList<QueueChoice> Queues =>
        _queues.Queues.Select(q => new QueueChoice(q.Id, QueueName(q))).ToArray();

    /// <summary>
    /// Built-in queues are recognized by their fixed ids "main" and "sync". Any other queue shows
    /// its own name, or the localized "new queue" text when its name is blank.
    /// </summary>
    internal static string QueueName(QueueDefinition q) => q.Id switch
    {
        // A built-in queue's own name is English (its Name is never persisted); the UI speaks the
        // active language.
        "main" => Loc.Get("S.Queue.Main"),
        "sync" => Loc.Get("S.Queue.Sync"),
        _ => string.IsNullOrWhiteSpace(q.Name) ? Loc.Get("S.Queue.New") : q.Name,
    };

    public DownloadItem Add(NewDownloadRequest request, bool start) =>
        Services.Integration.DownloadFlow.AddChosen(request, start);

    public void StartQueue(string queueId) => _queues.StartQueue(queueId);

    // Read on every call: the bridge arrives after this backend's construction (see the field).
    public Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>? CookieProvider =>
        _cookieProvider();

    public string WriteCookies(IReadOnlyList<NetscapeCookie> cookies) =>
        NetscapeCookieWriter.Write(_paths.CookiesDir, cookies, "picker");

    public string? CloneCookies(string source)
    {
        // An empty path or a file that no longer exists means there is nothing to clone, so the
        // download goes out without cookies.
        if (string.IsNullOrEmpty(source) || !File.Exists(source)) return null;
        try { return NetscapeCookieWriter.CloneForJob(source, _paths.CookiesDir, "media"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No copy means the download goes out without its session (a public video still
            // works); it must not fail BECAUSE the copy did.
            Log.Warn("Could not copy the browser cookies for a download: " + ex.Message, null);
            return null;
        }
    }

    public void DeleteCookies(string? path) => NetscapeCookieWriter.TryDelete(path);
}

/// <summary>A queue in the queue box: the id that is passed on, the name that is shown.</summary>
public sealed record QueueChoice(string Id, string Name);

/// <summary>
/// A category in the category box: the key that is passed on, the name that is shown.
/// </summary>
public sealed record CategoryChoice(string Key, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// What the picker's folder editor's buttons do. Supplied by the window (folder dialog, browser
/// instructions, clipboard, registration); every member has a do-nothing default so
/// the picker opens anywhere.
/// </summary>
public sealed class PickerServices
{
    /// <summary>
    /// Ensures the chosen DOWNLOAD COMPONENT is on disk, downloading it if it is not.
    /// </summary>
    public Func<CancellationToken, Task<bool>> EnsureComponentsAsync { get; init; }
        = _ => Task.FromResult(true);

    /// <summary>Starts warming the video-merge tool (ffmpeg), so a high-quality download right after finds it waiting.</summary>
    public Action PrefetchMergeTool { get; init; } = () => { };

    /// <summary>Whether the video-merge tool (ffmpeg) is ready to use, so the companion tool's row can show "Ready" rather than asking to install.</summary>
    public Func<bool> IsMergeToolReady { get; init; } = () => true;

    /// <summary>Ensures the merge tool is on disk, reporting its download as it goes; true once it is ready.</summary>
    public Func<IProgress<ComponentProgress>, CancellationToken, Task<bool>> EnsureMergeToolAsync { get; init; }
        = (_, _) => Task.FromResult(true);

    /// <summary>
    /// Sets up the COMPANION MERGE TOOL (ffmpeg); true once it is ready.
    /// </summary>
    public Func<CancellationToken, Task<bool>> SetUpMergeToolAsync { get; init; }
        = _ => Task.FromResult(true);

    /// <summary>Picks an existing folder; returns null when the picker was cancelled.</summary>
    public Func<string, string?> PickFolder { get; init; } = _ => null;

    public Action ShowExtensionHelp { get; init; } = () => { };
    public Action<string> CopyText { get; init; } = _ => { };

    public Action ShowRegistration { get; init; } = () => { };

    /// <summary>Shows the overall progress window for the given group.</summary>
    public Action<Guid> ShowProgress { get; init; } = _ => { };

    /// <summary>Opens a link in the browser.</summary>
    public Action<string> OpenUrl { get; init; } = _ => { };

    /// <summary>The clipboard's text now (null when there is none).</summary>
    public Func<string?> ReadClipboardText { get; init; } = () => null;
}
