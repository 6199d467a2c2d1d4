using System.Text.Json;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.Core;

/// <summary>
/// Everything Core runs, built once per process from the data folder. The app creates it on a background task while
/// its pipe opens and disposes it on exit: the downloads stop (to resume next time) and the list is written.
/// </summary>
public sealed class CoreServices : IAsyncDisposable
{
    private readonly HttpEngine _engine;
    private readonly DownloadManager _downloads;
    private readonly QueueManager _queues;

    private CoreServices(AppPaths paths, SettingsService settings, HttpEngine engine, DownloadManager downloads,
        QueueManager queues, MediaService media, ComponentManager components, ILicenseService license)
    {
        Paths = paths;
        Settings = settings;
        License = license;
        _engine = engine;
        _downloads = downloads;
        _queues = queues;
        Media = media;
        Components = components;
    }

    public AppPaths Paths { get; }

    public SettingsService Settings { get; }

    public IHttpEngine Engine => _engine;

    public IDownloadManager Downloads => _downloads;

    public IQueueManager Queues => _queues;

    /// <summary>Media pages through yt-dlp: formats, playlists, and the runner of Kind Media downloads.</summary>
    public MediaService Media { get; }

    /// <summary>yt-dlp, FFmpeg and Deno, installed on demand into the data folder.</summary>
    public ComponentManager Components { get; }

    /// <summary>The licence and the trial, counted from this data folder's first run.</summary>
    public ILicenseService License { get; }

    /// <summary>Reads settings.json (the first run writes the defaults) and the download list, then lets the queues
    /// that were running go on.</summary>
    /// <param name="clock">The queue schedules' and the trial's clock; tests pass one they move by hand.</param>
    public static async Task<CoreServices> CreateAsync(AppPaths paths, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var settings = new SettingsService(paths);
        try
        {
            settings.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // The file stays as it is for the user to mend; this run uses the defaults.
            Log.Warn("settings.json could not be read; running on the defaults", ex);
            SettingsService.Normalize(settings.Current);
        }

        var engine = new HttpEngine(settings);
        var components = new ComponentManager(paths, settings);
        var media = new MediaService(components, settings);
        var downloads = new DownloadManager(settings, engine, paths, media);
        await downloads.LoadAsync().ConfigureAwait(false);
        var queues = new QueueManager(downloads, settings, clock);
        return new CoreServices(paths, settings, engine, downloads, queues, media, components, new LicenseService(paths, clock));
    }

    /// <summary>Stops the downloads and writes the list; the settings are written whenever they change.</summary>
    public async ValueTask DisposeAsync()
    {
        // First, so the downloads pausing for the exit neither start the next file of a queue nor complete it
        // (its action could be a shutdown); the queues stay marked running and go on next time.
        _queues.Dispose();
        await _downloads.DisposeAsync().ConfigureAwait(false);
        _engine.Dispose();
        Components.Dispose();
    }
}
