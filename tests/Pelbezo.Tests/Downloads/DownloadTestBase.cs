using Pelbezo.Core;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Downloads;

/// <summary>A fresh data folder and a file server per test, and the waiting the download tests share.</summary>
public abstract class DownloadTestBase : IAsyncLifetime
{
    /// <summary>
    /// A new folder per test instance, so tests running side by side never share settings, lists or
    /// saved files.
    /// </summary>
    protected string DataDir { get; } = Path.Combine(Path.GetTempPath(), "pelbezo-dl-" + Guid.NewGuid().ToString("N"));
    protected string SaveDir => Path.Combine(DataDir, "saved");
    protected RangeFileServer Server { get; } = new();
    protected CoreServices Core { get; private set; } = null!;

    /// <summary>The queue schedules' clock; null is the real one.</summary>
    protected virtual TimeProvider? Clock => null;

    public async Task InitializeAsync() => Core = await NewCoreAsync();

    /// <summary>CoreServices on the test's data folder, as a new user gets it, with downloads saved inside it and
    /// short retry waits.</summary>
    protected async Task<CoreServices> NewCoreAsync()
    {
        var core = await CoreServices.CreateAsync(new AppPaths(DataDir), Clock);
        core.Settings.Current.Save.DefaultFolder = SaveDir;
        core.Settings.Current.Categories = Category.CreateDefaults(SaveDir);
        // Short retry waits keep the retry tests well within the 30-second default of the waits
        // below.
        core.Settings.Current.Connection.RetryDelaySeconds = 1;
        return core;
    }

    /// <summary>
    /// Polls every 20 ms while the download runs on its own; the timeout names the status reached,
    /// so a stuck test shows where it stopped.
    /// </summary>
    protected static async Task<DownloadItem> WaitForAsync(CoreServices core, Guid id, Func<DownloadItem, bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (core.Downloads.Find(id) is { } item && done(item))
                return item;
            await Task.Delay(20);
        }
        throw new TimeoutException($"Download {id} is still {core.Downloads.Find(id)?.Status}");
    }

    protected static Task<DownloadItem> WaitForEndAsync(CoreServices core, Guid id, int seconds = 30) =>
        WaitForAsync(core, id, i => i.Status is DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Paused, seconds);

    public async Task DisposeAsync()
    {
        // Core is disposed before the folder is deleted. An IOException from a file still held
        // leaves the folder behind rather than failing the test.
        await Core.DisposeAsync();
        Server.Dispose();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
