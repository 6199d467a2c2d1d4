using Microsoft.Extensions.Time.Testing;
using Pelbezo.Core;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;

namespace Pelbezo.Tests.Queues;

/// <summary>The queues as the app runs them: CoreServices on a fresh data folder, files from a server on
/// 127.0.0.1, and a clock the test moves so a schedule fires without waiting.</summary>
public sealed class QueueManagerTests : IAsyncLifetime
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-queues-").FullName;
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 3, 10, 8, 0, 0, TimeSpan.Zero));
    private readonly QueueTestServer _server = new();
    private CoreServices _core = null!;

    private IQueueManager Queues => _core.Queues;

    public async Task InitializeAsync()
    {
        _clock.SetLocalTimeZone(QueueScheduleTests.Europe);
        _core = await CoreServices.CreateAsync(new AppPaths(_dir), _clock);
        // One try of the engine is one failure the queue sees.
        _core.Settings.Current.Connection.RetryCount = 0;
    }

    public async Task DisposeAsync()
    {
        await _core.DisposeAsync();
        _server.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private QueueDefinition NewQueue(int maxConcurrent = 1, int retryFailed = 0,
        CompletionAction onComplete = CompletionAction.None, ScheduleDefinition? schedule = null)
    {
        var queue = Queues.CreateQueue("Night");
        queue.MaxConcurrent = maxConcurrent;
        queue.RetryFailed = retryFailed;
        queue.OnComplete = onComplete;
        queue.Schedule = schedule;
        Queues.UpdateQueue(queue);
        return Queues.Queues.Single(q => q.Id == queue.Id);
    }

    private DownloadItem AddTo(QueueDefinition queue, string path) => _core.Downloads.Add(new NewDownloadRequest
    {
        Url = _server.Url(path),
        FileName = path.TrimStart('/') + ".bin",
        SaveDirectory = _dir,
        QueueId = queue.Id,
    }, start: false);

    private async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Three_files_download_one_after_another_and_the_queue_completes_once_with_its_action()
    {
        var queue = NewQueue(maxConcurrent: 1, onComplete: CompletionAction.Shutdown);
        var items = new[] { "/a", "/b", "/c" }.Select(p => AddTo(queue, p)).ToList();
        var completions = new List<CompletionAction>();
        Queues.QueueCompleted += (q, action) => { if (q.Id == queue.Id) lock (completions) completions.Add(action); };

        Queues.StartQueue(queue.Id);

        Assert.True(Queues.IsRunning(queue.Id));
        await UntilAsync(() => { lock (completions) return completions.Count > 0; });
        await Task.Delay(200);   // a second completion would arrive here
        Assert.Equal([CompletionAction.Shutdown], completions);
        Assert.False(Queues.IsRunning(queue.Id));
        Assert.All(items, i => Assert.Equal(DownloadStatus.Completed, _core.Downloads.Find(i.Id)!.Status));
        Assert.All(items, i => Assert.Equal(QueueTestServer.Body("/" + i.FileName[..1]), File.ReadAllBytes(i.FullPath)));
        Assert.Equal(["/a", "/b", "/c"], _server.FirstRequests);
        Assert.Equal(1, _server.MostFilesAtOnce);
    }

    [Fact]
    public async Task Stopping_the_queue_pauses_its_running_file()
    {
        var queue = NewQueue();
        var item = AddTo(queue, "/slow");
        var stopped = 0;
        var completed = 0;
        Queues.QueueStopped += q => { if (q.Id == queue.Id) Interlocked.Increment(ref stopped); };
        Queues.QueueCompleted += (q, _) => { if (q.Id == queue.Id) Interlocked.Increment(ref completed); };
        Queues.StartQueue(queue.Id);
        await UntilAsync(() => _core.Downloads.Find(item.Id)!.Status == DownloadStatus.Downloading);

        Queues.StopQueue(queue.Id);

        Assert.False(Queues.IsRunning(queue.Id));
        await UntilAsync(() => _core.Downloads.Find(item.Id)!.Status == DownloadStatus.Paused);
        Assert.Equal(1, stopped);
        Assert.Equal(0, completed);
    }

    [Fact]
    public async Task A_start_time_a_minute_ahead_starts_the_queue_by_itself_once()
    {
        var wall = TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), QueueScheduleTests.Europe);
        var queue = NewQueue(schedule: new ScheduleDefinition { StartEnabled = true, StartTime = wall.TimeOfDay + TimeSpan.FromMinutes(1) });
        AddTo(queue, "/slow");
        var started = 0;
        Queues.QueueStarted += q => { if (q.Id == queue.Id) Interlocked.Increment(ref started); };

        _clock.Advance(TimeSpan.FromSeconds(45));
        Assert.False(Queues.IsRunning(queue.Id));
        _clock.Advance(TimeSpan.FromSeconds(30));

        Assert.True(Queues.IsRunning(queue.Id));
        Assert.Equal(1, started);
        // A schedule for once has had its turn.
        Assert.False(Queues.Queues.Single(q => q.Id == queue.Id).Schedule!.StartEnabled);
        Queues.StopQueue(queue.Id);
        await Task.CompletedTask;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task A_failed_file_is_tried_RetryFailed_more_times_before_the_queue_moves_on(int retryFailed)
    {
        var queue = NewQueue(retryFailed: retryFailed);
        var failing = AddTo(queue, "/missing");
        var next = AddTo(queue, "/a");
        var failures = 0;
        var completed = 0;
        _core.Downloads.ItemFailed += i => { if (i.Id == failing.Id) Interlocked.Increment(ref failures); };
        Queues.QueueCompleted += (q, _) => { if (q.Id == queue.Id) Interlocked.Increment(ref completed); };

        Queues.StartQueue(queue.Id);

        await UntilAsync(() => Volatile.Read(ref completed) > 0);
        Assert.Equal(retryFailed + 1, failures);
        Assert.Equal(DownloadStatus.Failed, _core.Downloads.Find(failing.Id)!.Status);
        Assert.Equal(DownloadStatus.Completed, _core.Downloads.Find(next.Id)!.Status);
    }

    [Fact]
    public async Task A_queue_with_nothing_to_do_refuses_to_start_but_a_periodic_one_takes_any_file()
    {
        var queue = NewQueue();
        var started = 0;
        Queues.QueueStarted += q => { if (q.Id == queue.Id) Interlocked.Increment(ref started); };

        Queues.StartQueue(queue.Id);
        Assert.False(Queues.IsRunning(queue.Id));

        var item = AddTo(queue, "/a");
        Queues.StartQueue(queue.Id);
        await UntilAsync(() => !Queues.IsRunning(queue.Id));
        Assert.Equal(DownloadStatus.Completed, _core.Downloads.Find(item.Id)!.Status);

        // Only a complete file: nothing for a regular queue, but a periodic one fetches it again.
        Queues.StartQueue(queue.Id);
        Assert.False(Queues.IsRunning(queue.Id));
        Assert.Equal(1, started);
        queue.Schedule = new ScheduleDefinition { RepeatEveryMinutes = 5 };
        Queues.UpdateQueue(queue);
        Queues.StartQueue(queue.Id);
        Assert.True(Queues.IsRunning(queue.Id));
        await UntilAsync(() => _server.Served("/a") >= 2 && _core.Downloads.Find(item.Id)!.Status == DownloadStatus.Completed);
        Assert.True(Queues.IsRunning(queue.Id));
    }
}
