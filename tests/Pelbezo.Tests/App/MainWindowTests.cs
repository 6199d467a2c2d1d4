/*
 * Each test gets a new CoreServices over a unique temp folder. Its default folder and categories
 * sit under saved, and delete confirmation is off. A MainViewModel is built on it from a pool
 * thread. Because changes reach rows, categories and queue flags asynchronously, assertions on the
 * view model poll through Until instead of checking once. The scheduler and grabber backends are
 * built directly over the same core. DisposeAsync disposes the view model, then the core and the
 * range server, and last removes the folder.
 */
using Pelbezo.App.Services;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.ViewModels.Main.Samples;
using Pelbezo.App.ViewModels.Settings;
using Pelbezo.App.Views.Common;
using Pelbezo.Core;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>
/// The main window's jobs through MainViewModel over a real CoreServices on a temp folder, as ShellHost builds it
/// (MainServices.FromCore), and the scheduler and grabber backends the windows use. The view model is made where no
/// SynchronizationContext is current, as in a fixture: the download manager's events then reach it on their own
/// thread and no timer ticks.
/// </summary>
public sealed class MainWindowTests : IAsyncLifetime
{
    /// <summary>
    /// The folder is unique per test instance, so settings, lists and files are never shared
    /// between tests.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "pelbezo-main-" + Guid.NewGuid().ToString("N"));
    private readonly RangeFileServer _server = new();
    /// <summary>
    /// Both fields are set in InitializeAsync, which xUnit runs before each test, hence the null!
    /// initialisers.
    /// </summary>
    private CoreServices _core = null!;
    private MainViewModel _vm = null!;

    public async Task InitializeAsync()
    {
        _core = await NewCoreAsync();
        // MainServices.FromCore with a fresh AppState is the composition the view model receives
        // in the app.
        _vm = await Task.Run(() => new MainViewModel(MainServices.FromCore(_core, new AppState()), new SampleShellInteractions()));
    }

    private async Task<CoreServices> NewCoreAsync()
    {
        var core = await CoreServices.CreateAsync(new AppPaths(_dataDir));
        var saveDir = Path.Combine(_dataDir, "saved");
        // Pointing the default folder and every category at saved keeps all downloaded files
        // inside the temp folder.
        core.Settings.Current.Save.DefaultFolder = saveDir;
        core.Settings.Current.Categories = Category.CreateDefaults(saveDir);
        // With ConfirmDelete off, DeleteCommand proceeds without asking.
        core.Settings.Current.General.ConfirmDelete = false;
        return core;
    }

    /// <summary>
    /// Polls every 20 ms until done returns true, and throws TimeoutException carrying what once
    /// the deadline (30 s by default) has passed.
    /// </summary>
    private static async Task Until(Func<bool> done, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// ToArray copies Rows before searching, because manager events can change the collection from
    /// their own thread.
    /// </summary>
    private DownloadRowViewModel? Row(Guid id) => _vm.Rows.ToArray().FirstOrDefault(r => r.Id == id);

    [Fact]
    public async Task An_added_download_gets_a_row_that_follows_it_to_completed_and_delete_removes_it()
    {
        _server.Serve("file.bin", RangeFileServer.RandomBytes(300_000));

        var item = _core.Downloads.Add(new NewDownloadRequest { Url = _server.Url("file.bin") }, start: true);

        await Until(() => Row(item.Id)?.Status == DownloadStatus.Completed, "the row never showed the download complete");
        var row = Row(item.Id)!;
        Assert.Equal("file.bin", row.FileName);
        // Progress is a fraction, where 1 means every byte has arrived.
        Assert.Equal(1d, row.Progress);
        var finished = (CategoryNodeViewModel)_vm.Categories.Single(c => ((CategoryNodeViewModel)c).Scope == CategoryScope.Finished);
        // The category count updates separately from the row, so it is polled too.
        await Until(() => finished.Count == 1, "the Finished category never counted the download");

        // Delete acts on the selection, so the row is selected first.
        _vm.SetSelection([row]);
        Assert.True(_vm.DeleteCommand.CanExecute(null));
        _vm.DeleteCommand.Execute(null);

        await Until(() => Row(item.Id) is null, "the deleted download kept its row");
        Assert.Null(_core.Downloads.Find(item.Id));
        Assert.True(File.Exists(item.FullPath)); // unasked, the finished file stays on disk
    }

    [Fact]
    public async Task Start_and_stop_queue_reach_the_queue_manager_and_the_queue_list_follows()
    {
        // At 100 000 bytes per second, 2 000 000 bytes take about 20 seconds, long enough for the
        // running queue to be observed before it is stopped.
        _server.Serve("slow.bin", RangeFileServer.RandomBytes(2_000_000), bytesPerSecond: 100_000);
        // With start false, the file waits in the main queue for StartQueueCommand.
        _core.Downloads.Add(new NewDownloadRequest { Url = _server.Url("slow.bin"), QueueId = QueueDefinition.MainQueueId }, start: false);
        var main = _vm.Queues.Single(q => q.Id == QueueDefinition.MainQueueId);

        _vm.StartQueueCommand.Execute(main);

        // The queue manager already reports running when the command returns, while the view
        // model's flags follow later and are polled.
        Assert.True(_core.Queues.IsRunning(QueueDefinition.MainQueueId));
        await Until(() => main.IsRunning && _vm.IsAnyQueueRunning, "the queue list never showed the main queue running");

        Assert.True(_vm.StopQueueCommand.CanExecute(null));
        _vm.StopQueueCommand.Execute(null);

        Assert.False(_core.Queues.IsRunning(QueueDefinition.MainQueueId));
        await Until(() => !main.IsRunning, "the queue list still shows the main queue running");
    }

    [Theory]
    [InlineData(MessageChoice.Yes)]
    [InlineData(MessageChoice.No)]
    [InlineData(MessageChoice.Cancel)]
    public async Task A_finished_file_that_is_gone_is_downloaded_again_or_taken_off_the_list_as_answered(MessageChoice answer)
    {
        _server.Serve("gone.bin", RangeFileServer.RandomBytes(50_000));
        var item = _core.Downloads.Add(new NewDownloadRequest { Url = _server.Url("gone.bin") }, start: true);
        await Until(() => _core.Downloads.Find(item.Id)?.Status == DownloadStatus.Completed, "the download never completed");
        // Deleting the file leaves a Completed entry whose file is gone, which is the case
        // ResolveMissingFile answers.
        File.Delete(item.FullPath);

        // The answer arrives as a MessageResult, so no dialog is involved, and its second argument
        // is false in every case.
        MainViewModel.ResolveMissingFile(new MessageResult(answer, false), item.Id, _core.Downloads);

        switch (answer)
        {
            case MessageChoice.Yes:
                // Yes downloads the file again, so the same entry returns to Completed with the
                // file back at its path.
                await Until(() => _core.Downloads.Find(item.Id)?.Status == DownloadStatus.Completed && File.Exists(item.FullPath),
                    "the file was not downloaded again");
                break;
            // No removes the entry from the list.
            case MessageChoice.No:
                Assert.Null(_core.Downloads.Find(item.Id));
                break;
            // Cancel leaves both the Completed entry and the missing file as they were.
            default:
                Assert.Equal(DownloadStatus.Completed, _core.Downloads.Find(item.Id)?.Status);
                Assert.False(File.Exists(item.FullPath));
                break;
        }
    }

    /// <summary>
    /// The list holds setup.zip and guide.pdf, neither started nor queued. all/Documents with no
    /// search shows the pdf. Searching zip there shows nothing, while all/Compressed with ZIP
    /// matches despite the case. finished and queue/main stay empty.
    /// </summary>
    [Theory]
    [InlineData("all", "", false)]
    [InlineData("all/Documents", "", false)]
    [InlineData("all/Documents", "zip", true)]
    [InlineData("all/Compressed", "ZIP", false)]
    [InlineData("finished", "", true)]
    [InlineData("queue/main", "", true)]
    public async Task The_list_shows_what_the_category_and_the_search_hold(string nodeKey, string search, bool empty)
    {
        // These are never started, so the server needs no content for either name.
        _core.Downloads.Add(new NewDownloadRequest { Url = _server.Url("setup.zip") }, start: false);
        _core.Downloads.Add(new NewDownloadRequest { Url = _server.Url("guide.pdf") }, start: false);
        await Until(() => _vm.Rows.Count == 2, "the rows never came");

        // Categories form a tree, so the node is sought by key among every node and its
        // descendants.
        _vm.SelectedCategory = _vm.Categories.Cast<CategoryNodeViewModel>().SelectMany(c => c.SelfAndDescendants()).Single(n => n.Key == nodeKey);
        _vm.SearchText = search;

        Assert.Equal(empty, _vm.IsListEmpty);
    }

    [Fact]
    public async Task The_scheduler_backend_saves_a_schedule_that_the_next_start_reads_back()
    {
        // The backend is disposed at the end of this block, before the view model and core are
        // disposed below.
        using (var backend = new CoreSchedulerBackend(_core))
        {
            var night = backend.CreateQueue("Night");
            night.MaxConcurrent = 2;
            night.Schedule = new ScheduleDefinition
            {
                StartEnabled = true, StartTime = new TimeSpan(1, 30, 0), StopEnabled = true, StopTime = new TimeSpan(6, 0, 0),
                Days = [DayOfWeek.Saturday, DayOfWeek.Sunday],
            };
            backend.UpdateQueue(night);
        }
        _vm.Dispose();
        // The core is closed and a new one opened over the same folder, so the assertions read
        // only what was written to disk.
        await _core.DisposeAsync();

        // The reopened core replaces _core, so DisposeAsync closes it at the end.
        _core = await CoreServices.CreateAsync(new AppPaths(_dataDir));

        var saved = _core.Queues.Queues.Single(q => q.Name == "Night");
        Assert.Equal(2, saved.MaxConcurrent);
        Assert.True(saved.Schedule is { StartEnabled: true, StopEnabled: true });
        Assert.Equal(new TimeSpan(1, 30, 0), saved.Schedule!.StartTime);
        Assert.Equal(new TimeSpan(6, 0, 0), saved.Schedule.StopTime);
        Assert.Equal([DayOfWeek.Saturday, DayOfWeek.Sunday], saved.Schedule.Days);
    }

    [Fact]
    public void The_scheduler_backend_moves_a_file_to_its_place_in_the_queue()
    {
        using var backend = new CoreSchedulerBackend(_core);
        var ids = Enumerable.Range(1, 3).Select(i => _core.Downloads.Add(
            new NewDownloadRequest { Url = _server.Url($"f{i}.bin"), QueueId = QueueDefinition.MainQueueId }, start: false).Id).ToArray();

        // Moving the third item to index 0 turns the order 1, 2, 3 into 3, 1, 2.
        backend.Reorder(ids[2], 0);
        Assert.Equal([ids[2], ids[0], ids[1]], backend.ItemsInQueue(QueueDefinition.MainQueueId).Select(i => i.Id));

        // Removing the first item added leaves 3 then 2, with their order kept.
        backend.RemoveFromQueue(ids[0]);
        Assert.Equal([ids[2], ids[1]], backend.ItemsInQueue(QueueDefinition.MainQueueId).Select(i => i.Id));
    }

    [Fact]
    public async Task The_grabber_backend_returns_a_pages_links()
    {
        // The page at files/ holds three relative links, which must resolve against the page's own
        // address.
        using var server = new LocalHttpServer()
            .Map("files/", """<a href="app.zip">App</a> <a href="notes.pdf">Notes</a> <a href="clip.mp4">Clip</a>""");
        // Proxy mode none sends the scan straight to the local server, not through any proxy in
        // the settings.
        _core.Settings.Current.Proxy.Mode = "none";

        var result = await new CoreGrabberBackend(_core).ScanAsync(new Uri(server.BaseUrl + "files/"), new GrabberOptions(), null,
            CancellationToken.None);

        // Sorting the names keeps the check independent of the order the links come back in.
        Assert.Equal(["app.zip", "clip.mp4", "notes.pdf"], result.Links.Select(l => l.FileName).Order());
        // The zip link must be resolved to a full address and classed as an archive.
        Assert.Contains(result.Links, l => l.Url == server.BaseUrl + "files/app.zip" && l.Kind == GrabbedLinkKind.Archive);
    }

    public async Task DisposeAsync()
    {
        _vm.Dispose();
        await _core.DisposeAsync();
        _server.Dispose();
        // IOException from deleting the folder is ignored, so a file still held open cannot fail
        // the test during cleanup.
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }
}
