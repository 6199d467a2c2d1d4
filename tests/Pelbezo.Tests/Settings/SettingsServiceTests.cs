/*
 * Exercises SettingsService against settings.json in a fresh temp subfolder that Dispose deletes.
 * It covers first-run defaults, save and reload, a corrupt file, and Normalize, both called
 * directly on an AppSettings and run by Load on a hand-written file. Most tests Load first, then
 * read or change Current, then Save. A second SettingsService on the same AppPaths then shows what
 * reached disk.
 */
using System.Text.Json;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.Tests.Settings;

/// <summary>settings.json through SettingsService on a temp data folder, as the app opens it.</summary>
public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void First_run_writes_the_defaults_and_a_second_service_reads_them_back()
    {
        var paths = new AppPaths(_dir);
        var first = new SettingsService(paths);
        first.Load();

        Assert.True(File.Exists(paths.SettingsFile));
        var second = new SettingsService(paths);
        second.Load();

        // Both objects are serialized with JsonStore.Options and the strings compared, which
        // checks that every field round-trips without an equality check per type.
        Assert.Equal(JsonSerializer.Serialize(first.Current, JsonStore.Options), JsonSerializer.Serialize(second.Current, JsonStore.Options));
        Assert.Contains(second.Current.Queues, q => q.Id == QueueDefinition.MainQueueId && q.BuiltIn);
        Assert.Contains(second.Current.Queues, q => q.Id == QueueDefinition.SynchronizationQueueId && q.BuiltIn);
        Assert.Contains(second.Current.Categories, c => c.Key == "Video" && c.Extensions.Contains("mp4"));
        Assert.False(string.IsNullOrEmpty(second.Current.Save.DefaultFolder));
    }

    [Fact]
    public void A_saved_change_raises_Changed_and_survives_a_reload()
    {
        var paths = new AppPaths(_dir);
        var service = new SettingsService(paths);
        service.Load();
        AppSettings? raised = null;
        // Save raises Changed with the very instance held in Current, not a copy.
        service.Changed += s => raised = s;

        service.Current.Connection.DefaultConnections = 16;
        service.Current.Save.OnDuplicate = DuplicateAction.Overwrite;
        service.Current.Proxy.Mode = "socks5";
        service.Current.Window.Left = 120;
        service.Current.Queues.Add(new QueueDefinition
        {
            Id = "nightly", Name = "Nightly", MaxConcurrent = 3, OnComplete = CompletionAction.Shutdown,
            Schedule = new ScheduleDefinition { StartEnabled = true, StartTime = TimeSpan.FromHours(2), Days = [DayOfWeek.Monday] },
        });
        // Save writes nested changes made straight on Current, including a new queue with a
        // schedule.
        service.Save();

        Assert.Same(service.Current, raised);
        var reloaded = new SettingsService(paths);
        reloaded.Load();
        Assert.Equal(16, reloaded.Current.Connection.DefaultConnections);
        Assert.Equal(DuplicateAction.Overwrite, reloaded.Current.Save.OnDuplicate);
        Assert.Equal("socks5", reloaded.Current.Proxy.Mode);
        Assert.Equal(120, reloaded.Current.Window.Left);
        // Window.Top was never set and reads back as NaN after the round trip.
        Assert.True(double.IsNaN(reloaded.Current.Window.Top));
        var queue = Assert.Single(reloaded.Current.Queues, q => q.Id == "nightly");
        Assert.Equal(CompletionAction.Shutdown, queue.OnComplete);
        Assert.Equal(TimeSpan.FromHours(2), queue.Schedule!.StartTime);
        Assert.Equal([DayOfWeek.Monday], queue.Schedule.Days);
    }

    [Fact]
    public void A_corrupt_file_makes_Load_throw_and_is_left_for_the_user()
    {
        var paths = new AppPaths(_dir);
        const string broken = "{ \"general\": { \"theme\": \"dark\", ";
        File.WriteAllText(paths.SettingsFile, broken);
        var service = new SettingsService(paths);

        // Load throws on the truncated file, leaves its text on disk exactly as written, and
        // Current keeps its defaults, such as the "system" theme.
        Assert.ThrowsAny<JsonException>(service.Load);
        Assert.Equal(broken, File.ReadAllText(paths.SettingsFile));
        Assert.Equal("system", service.Current.General.Theme);
    }

    [Theory]
    [InlineData("connections", 0, 1)]
    [InlineData("connections", 99, 32)]
    [InlineData("concurrent", 0, 1)]
    [InlineData("retries", -3, 0)]
    [InlineData("retries", 5000, 1000)]
    [InlineData("retryDelay", 0, 1)]
    [InlineData("timeout", 1, 5)]
    [InlineData("timeout", 9999, 600)]
    [InlineData("minSegment", 1024, 64 * 1024)]
    [InlineData("minSegment", 1L << 40, 65536L * 1024)]
    [InlineData("speedLimit", 0, 1024)]
    [InlineData("port", 0, 8080)]
    [InlineData("port", 70000, 8080)]
    [InlineData("queueConcurrent", 0, 1)]
    [InlineData("queueRetries", 500, 100)]
    public void Normalize_clamps_to_the_options_pages_limits(string field, long value, long expected)
    {
        var s = new AppSettings();
        // main is captured before Normalize, so the queue rows also require Normalize to edit that
        // queue object in place.
        s.Queues.Add(new QueueDefinition { Id = QueueDefinition.MainQueueId, Name = "Main" });
        var main = s.Queues[0];
        Action set = field switch
        {
            "connections" => () => s.Connection.DefaultConnections = (int)value,
            "concurrent" => () => s.Connection.MaxConcurrentDownloads = (int)value,
            "retries" => () => s.Connection.RetryCount = (int)value,
            "retryDelay" => () => s.Connection.RetryDelaySeconds = (int)value,
            "timeout" => () => s.Connection.TimeoutSeconds = (int)value,
            "minSegment" => () => s.Connection.MinSegmentSize = value,
            "speedLimit" => () => s.Connection.GlobalSpeedLimit = value,
            "port" => () => s.Proxy.Port = (int)value,
            "queueConcurrent" => () => main.MaxConcurrent = (int)value,
            _ => () => main.RetryFailed = (int)value,
        };
        set();

        // Out-of-range values move to the nearest edge. Connections 99 becomes 32, minSegment 1
        // TiB becomes 64 MiB and 1 KiB becomes 64 KiB, but a proxy port of 0 or 70000 resets to
        // 8080 rather than to an edge.
        SettingsService.Normalize(s);

        long actual = field switch
        {
            "connections" => s.Connection.DefaultConnections,
            "concurrent" => s.Connection.MaxConcurrentDownloads,
            "retries" => s.Connection.RetryCount,
            "retryDelay" => s.Connection.RetryDelaySeconds,
            "timeout" => s.Connection.TimeoutSeconds,
            "minSegment" => s.Connection.MinSegmentSize,
            "speedLimit" => s.Connection.GlobalSpeedLimit,
            "port" => s.Proxy.Port,
            "queueConcurrent" => main.MaxConcurrent,
            _ => main.RetryFailed,
        };
        Assert.Equal(expected, actual);
    }

    [Fact]
    public void Normalize_repairs_a_hand_edited_file_without_losing_what_is_valid()
    {
        var paths = new AppPaths(_dir);
        File.WriteAllText(paths.SettingsFile, """
            {
              "general": { "theme": "purple", "language": "" },
              "media": { "preferredQuality": "8k", "preferredContainer": "MKV", "subtitleLanguages": null },
              "proxy": null,
              "save": { "defaultFolder": "D:\\Dl" },
              "categories": [ { "key": "Books", "folder": "", "extensions": [ "epub" ] } ],
              "queues": [ { "id": "sync", "name": "Sync", "maxConcurrent": 2 } ]
            }
            """);
        var service = new SettingsService(paths);
        service.Load();
        var s = service.Current;

        // Unknown or empty values fall back to defaults: theme "purple" becomes "system", an empty
        // language becomes "auto" and quality "8k" becomes "1080".
        Assert.Equal("system", s.General.Theme);
        Assert.Equal("auto", s.General.Language);
        Assert.Equal("1080", s.Media.PreferredQuality);
        // "MKV" is kept but lowercased, while a null subtitle list and a null proxy section become
        // an empty list and the "system" proxy mode.
        Assert.Equal("mkv", s.Media.PreferredContainer);
        Assert.Empty(s.Media.SubtitleLanguages);
        Assert.Equal("system", s.Proxy.Mode);
        // A category with an empty folder gets one named after its key under the default save
        // folder, and the General category is added back as built-in.
        Assert.Equal(Path.Combine("D:\\Dl", "Books"), s.Categories.Single(c => c.Key == "Books").Folder);
        Assert.Contains(s.Categories, c => c.Key == Category.GeneralKey && c.BuiltIn);
        // Main is added ahead of the user's sync entry, and sync keeps its maxConcurrent of 2.
        Assert.Equal([QueueDefinition.MainQueueId, QueueDefinition.SynchronizationQueueId], s.Queues.Select(q => q.Id));
        Assert.Equal(2, s.Queues[1].MaxConcurrent);
    }
}
