using System.Text.Json;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;

namespace Pelbezo.Core.Settings;

/// <summary>
/// Owns settings.json. <see cref="Current"/> is the one live settings object: callers change it in place and call
/// <see cref="Save"/>, which writes the file and raises <see cref="Changed"/>. The first run writes the defaults.
/// </summary>
public sealed class SettingsService
{
    /// <summary>The limits the Options pages enforce; Normalize applies the same ones to a hand-edited file.</summary>
    public const int MaxConnections = 32;
    public const long MaxSpeedLimitKBps = 1_000_000;

    private static readonly string[] Themes = ["system", "light", "dark"];
    private static readonly string[] ProxyModes = ["system", "none", "http", "socks5"];
    private static readonly string[] Qualities = ["best", "2160", "1440", "1080", "720", "480", "360", "audio"];
    private static readonly string[] Containers = ["mp4", "mkv", "webm"];
    private static readonly string[] AudioFormats = ["mp3", "m4a", "opus", "flac", "wav"];
    private static readonly string[] Channels = ["nightly", "stable"];

    private readonly AppPaths _paths;
    private readonly object _saveLock = new();

    public SettingsService(AppPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        var defaults = new AppSettings();
        Normalize(defaults);
        Current = defaults;
    }

    /// <summary>The live settings. Defaults until <see cref="Load"/> reads the file.</summary>
    public AppSettings Current { get; private set; }

    /// <summary>Raised after every <see cref="Save"/>, on the saving thread.</summary>
    public event Action<AppSettings>? Changed;

    /// <summary>
    /// Reads settings.json. A missing file gets the defaults written (first run). A file that cannot be read or
    /// parsed throws and is left exactly as it is, so the user's settings are never overwritten by defaults; the
    /// caller keeps running on <see cref="Current"/>.
    /// </summary>
    public void Load()
    {
        string path = _paths.SettingsFile;
        if (!File.Exists(path))
        {
            var defaults = new AppSettings();
            Normalize(defaults);
            Current = defaults;
            Save();
            return;
        }

        AppSettings? loaded;
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            loaded = JsonSerializer.Deserialize<AppSettings>(stream, JsonStore.Options);
        if (loaded is null)
            throw new InvalidDataException(path + " holds no settings object.");
        Normalize(loaded);
        Current = loaded;
    }

    /// <summary>Writes <see cref="Current"/> atomically and raises <see cref="Changed"/>. Throws IOException or
    /// UnauthorizedAccessException when the file cannot be written.</summary>
    public void Save()
    {
        AppSettings settings = Current;
        lock (_saveLock)
            JsonStore.Save(_paths.SettingsFile, settings);
        Changed?.Invoke(settings);
    }

    /// <summary>
    /// Fills what is missing and clamps what is out of range, with the same limits the Options pages apply, so a
    /// hand-edited or older file behaves like one the dialog wrote. The main and synchronization queues and the
    /// built-in categories always exist afterwards.
    /// </summary>
    public static void Normalize(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.General ??= new GeneralSettings();
        settings.Connection ??= new ConnectionSettings();
        settings.Save ??= new SaveSettings();
        settings.Capture ??= new CaptureSettings();
        settings.Media ??= new MediaSettings();
        settings.Proxy ??= new ProxySettings();
        settings.Notifications ??= new NotificationSettings();
        settings.Window ??= new WindowSettings();
        settings.License ??= new LicenseSettings();

        var g = settings.General;
        g.Theme = OneOf(g.Theme, Themes, "system");
        g.Language = string.IsNullOrWhiteSpace(g.Language) ? "auto" : g.Language.Trim();

        var c = settings.Connection;
        c.UserAgent = string.IsNullOrWhiteSpace(c.UserAgent) || c.UserAgent.Any(char.IsControl)
            ? ConnectionSettings.DefaultUserAgent : c.UserAgent.Trim();
        c.DefaultConnections = Math.Clamp(c.DefaultConnections, 1, MaxConnections);
        c.MaxConcurrentDownloads = Math.Clamp(c.MaxConcurrentDownloads, 1, MaxConnections);
        c.RetryCount = Math.Clamp(c.RetryCount, 0, 1000);
        c.RetryDelaySeconds = Math.Clamp(c.RetryDelaySeconds, 1, 600);
        c.TimeoutSeconds = Math.Clamp(c.TimeoutSeconds, 5, 600);
        c.MinSegmentSize = Math.Clamp(c.MinSegmentSize, 64L * 1024, 65536L * 1024);
        c.GlobalSpeedLimit = Math.Clamp(c.GlobalSpeedLimit, 1024, MaxSpeedLimitKBps * 1024);

        var s = settings.Save;
        if (string.IsNullOrWhiteSpace(s.DefaultFolder))
            s.DefaultFolder = DefaultDownloadsFolder();
        if (!Enum.IsDefined(s.OnDuplicate))
            s.OnDuplicate = DuplicateAction.Ask;

        var cap = settings.Capture;
        cap.FileTypes ??= [.. CaptureSettings.DefaultFileTypes];
        cap.ExcludedSites ??= [];
        cap.MinSizeKb = Math.Max(0, cap.MinSizeKb);

        var m = settings.Media;
        m.PreferredQuality = OneOf(m.PreferredQuality, Qualities, "1080");
        m.PreferredContainer = OneOf(m.PreferredContainer?.ToLowerInvariant(), Containers, "mp4");
        m.AudioFormat = OneOf(m.AudioFormat?.ToLowerInvariant(), AudioFormats, "mp3");
        m.AudioBitrateKbps = Math.Clamp(m.AudioBitrateKbps, 128, 320);
        m.YtDlpChannel = OneOf(m.YtDlpChannel, Channels, "nightly");
        m.SubtitleLanguages ??= [];

        var p = settings.Proxy;
        p.Mode = OneOf(p.Mode, ProxyModes, "system");
        p.Host ??= "";
        if (p.Port is < 1 or > 65535)
            p.Port = 8080;
        p.Bypass ??= [];

        var w = settings.Window;
        if (!double.IsFinite(w.Width) || w.Width < 0) w.Width = 0;
        if (!double.IsFinite(w.Height) || w.Height < 0) w.Height = 0;

        NormalizeCategories(settings);
        NormalizeQueues(settings);
    }

    private static void NormalizeCategories(AppSettings settings)
    {
        settings.Categories ??= [];
        settings.Categories.RemoveAll(c => c is null || string.IsNullOrWhiteSpace(c.Key));
        string root = settings.Save.DefaultFolder;
        foreach (Category builtIn in Category.CreateDefaults(root))
        {
            Category? existing = settings.Categories.Find(c => string.Equals(c.Key, builtIn.Key, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                settings.Categories.Add(builtIn);
            else
                existing.BuiltIn = true;
        }
        foreach (Category category in settings.Categories)
        {
            category.Extensions ??= [];
            if (string.IsNullOrWhiteSpace(category.Folder))
                category.Folder = category.Key == Category.GeneralKey ? root : Path.Combine(root, category.Key);
        }
    }

    private static void NormalizeQueues(AppSettings settings)
    {
        settings.Queues ??= [];
        settings.Queues.RemoveAll(q => q is null || string.IsNullOrWhiteSpace(q.Id));
        EnsureQueue(settings.Queues, QueueDefinition.MainQueueId, "Main queue", 0);
        EnsureQueue(settings.Queues, QueueDefinition.SynchronizationQueueId, "Synchronization queue", 1);
        foreach (QueueDefinition queue in settings.Queues)
        {
            queue.MaxConcurrent = Math.Clamp(queue.MaxConcurrent, 1, MaxConnections);
            queue.RetryFailed = Math.Clamp(queue.RetryFailed, 0, 100);
            if (string.IsNullOrWhiteSpace(queue.Name))
                queue.Name = queue.Id;
            if (queue.Schedule is { } schedule)
            {
                schedule.Days ??= [];
                schedule.RepeatEveryMinutes = schedule.RepeatEveryMinutes <= 0 ? 0 : Math.Min(schedule.RepeatEveryMinutes, 10080);
            }
        }
    }

    private static void EnsureQueue(List<QueueDefinition> queues, string id, string name, int index)
    {
        QueueDefinition? queue = queues.Find(q => q.Id == id);
        if (queue is null)
            queues.Insert(Math.Min(index, queues.Count), new QueueDefinition { Id = id, Name = name, BuiltIn = true, MaxConcurrent = 1 });
        else
            queue.BuiltIn = true;
    }

    private static string OneOf(string? value, string[] allowed, string fallback)
        => value is not null && allowed.Contains(value) ? value : fallback;

    /// <summary>The user's Downloads folder (the shell's default location for it).</summary>
    private static string DefaultDownloadsFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(string.IsNullOrEmpty(home) ? Path.GetTempPath() : home, "Downloads");
    }
}
