/*
 * Drives IQueueManager end to end on DownloadTestBase, which supplies Core, the local Server and
 * WaitForAsync, with a FakeTimeProvider given through the Clock override so a schedule fires when
 * the test advances time. Each test builds a queue with NewQueue and adds files with AddTo that do
 * not start on their own. It then hooks the queue or download events, starts, stops or schedules
 * the queue, and polls for the outcome. Events are counted with Interlocked or a lock, and a short
 * delay before the counts are checked lets a duplicate event show up.
 */
using Microsoft.Extensions.Time.Testing;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Tests.Downloads;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Queues;

/// <summary>The queues as the app runs them: CoreServices on a fresh data folder, files from a server on
/// 127.0.0.1, and a clock the test moves so a schedule fires without waiting.</summary>
public sealed class QueueManagerTests : DownloadTestBase
{
    /// <summary>
    /// Field initializers run before the base constructor, so _clock is already set even if
    /// DownloadTestBase reads Clock while it is being built.
    /// </summary>
    private readonly FakeTimeProvider _clock = NewClock();

    protected override TimeProvider? Clock => _clock;

    private IQueueManager Queues => Core.Queues;

    /// <summary>A Central-European winter zone made here, so the test does not depend on the machine's tz data.</summary>
    private static readonly TimeZoneInfo Europe =
        TimeZoneInfo.CreateCustomTimeZone("Test/Europe", TimeSpan.FromHours(1), "Test Europe", "Test Europe");

    private static FakeTimeProvider NewClock()
    {
        // The clock starts at 08:00 UTC, which is 09:00 in the fixed +1 h test zone, and
        // SetLocalTimeZone makes that zone the clock's local time.
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 10, 8, 0, 0, TimeSpan.Zero));
        clock.SetLocalTimeZone(Europe);
        return clock;
    }

    private QueueDefinition NewQueue(int maxConcurrent = 1, int retryFailed = 0,
        CompletionAction onComplete = CompletionAction.None, ScheduleDefinition? schedule = null)
    {
        // The edits go through UpdateQueue and the stored definition is read back, so each test
        // holds what the manager keeps rather than the local object.
        var queue = Queues.CreateQueue("Night");
        queue.MaxConcurrent = maxConcurrent;
        queue.RetryFailed = retryFailed;
        queue.OnComplete = onComplete;
        queue.Schedule = schedule;
        Queues.UpdateQueue(queue);
        return Queues.Queues.Single(q => q.Id == queue.Id);
    }

    /// <summary>A file of 64 KiB that takes about a quarter of a second, so two at once would overlap.</summary>
    private DownloadItem AddTo(QueueDefinition queue, string path, bool serve = true, int bytesPerSecond = 256 * 1024)
    {
        // The second argument is the path's length, so the expected bytes can be rebuilt later
        // from FileName.Length: a.bin, bb.bin and ccc.bin give 5, 6 and 7.
        if (serve) Server.Serve(path, RangeFileServer.RandomBytes(64 * 1024, path.Length), ranges: false, bytesPerSecond);
        // start: false leaves the item waiting for its queue to take it.
        return Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url(path), QueueId = queue.Id }, start: false);
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // The deadline uses DateTime.UtcNow, not the fake clock, which moves only when a test
        // advances it, so a hung wait still times out.
        var deadline = DateTime.UtcNow.AddSeconds(30);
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
        var items = new[] { "a.bin", "bb.bin", "ccc.bin" }.Select(p => AddTo(queue, p)).ToList();
        var completions = new List<CompletionAction>();
        Queues.QueueCompleted += (q, action) => { if (q.Id == queue.Id) lock (completions) completions.Add(action); };

        Queues.StartQueue(queue.Id);

        // The queue reports running as soon as StartQueue returns, before any file has finished.
        Assert.True(Queues.IsRunning(queue.Id));
        await UntilAsync(() => { lock (completions) return completions.Count > 0; });
        await Task.Delay(300);   // a second completion would arrive here
        Assert.Equal([CompletionAction.Shutdown], completions);
        Assert.False(Queues.IsRunning(queue.Id));
        var done = items.Select(i => Core.Downloads.Find(i.Id)!).ToList();
        Assert.All(done, i => Assert.Equal(DownloadStatus.Completed, i.Status));
        // Each saved file must match the bytes the server sent, rebuilt from the length of its
        // name.
        Assert.All(done, i => Assert.Equal(RangeFileServer.RandomBytes(64 * 1024, i.FileName.Length), File.ReadAllBytes(i.FullPath)));
        // In the queue's order, each started only once the one before it had finished.
        for (var i = 1; i < done.Count; i++)
            Assert.True(done[i].LastTryAt >= done[i - 1].CompletedAt, $"file {i + 1} started before file {i} finished");
    }

    [Fact]
    public async Task Stopping_the_queue_pauses_its_running_file()
    {
        var queue = NewQueue();
        // At 16 KiB/s the 64 KiB file takes about 4 s, long enough to catch it downloading and
        // stop it mid-transfer.
        var item = AddTo(queue, "slow.bin", bytesPerSecond: 16 * 1024);
        var stopped = 0;
        var completed = 0;
        Queues.QueueStopped += q => { if (q.Id == queue.Id) Interlocked.Increment(ref stopped); };
        Queues.QueueCompleted += (q, _) => { if (q.Id == queue.Id) Interlocked.Increment(ref completed); };
        Queues.StartQueue(queue.Id);
        await WaitForAsync(Core, item.Id, i => i.Status == DownloadStatus.Downloading);

        // Stopping ends the queue at once and leaves the running file Paused, not failed.
        // QueueStopped fires exactly once and QueueCompleted never does.
        Queues.StopQueue(queue.Id);

        Assert.False(Queues.IsRunning(queue.Id));
        await WaitForAsync(Core, item.Id, i => i.Status == DownloadStatus.Paused);
        await Task.Delay(200);
        Assert.Equal(1, stopped);
        Assert.Equal(0, completed);
    }

    [Fact]
    public void A_start_time_a_minute_ahead_starts_the_queue_by_itself_once()
    {
        // The schedule's StartTime is wall time in the test zone, so with the clock at 09:00 local
        // the queue is set to start at 09:01.
        var wall = TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), Europe);
        var queue = NewQueue(schedule: new ScheduleDefinition
        {
            StartEnabled = true,
            StartTime = wall.TimeOfDay + TimeSpan.FromMinutes(1),
        });
        AddTo(queue, "slow.bin", bytesPerSecond: 16 * 1024);
        var started = 0;
        Queues.QueueStarted += q => { if (q.Id == queue.Id) Interlocked.Increment(ref started); };

        // 45 s falls short of the minute. The next 30 s passes 09:01, and the queue is already
        // running when Advance returns, with nothing awaited.
        _clock.Advance(TimeSpan.FromSeconds(45));
        Assert.False(Queues.IsRunning(queue.Id));
        _clock.Advance(TimeSpan.FromSeconds(30));

        Assert.True(Queues.IsRunning(queue.Id));
        Assert.Equal(1, started);
        // A schedule for once has had its turn.
        Assert.False(Queues.Queues.Single(q => q.Id == queue.Id).Schedule!.StartEnabled);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task A_failed_file_is_tried_RetryFailed_more_times_before_the_queue_moves_on(int retryFailed)
    {
        // missing.bin is never served, so every try fails. With retryFailed 2 it fails 3 times (1
        // + 2) before the queue moves to a.bin, and the queue still completes.
        var queue = NewQueue(retryFailed: retryFailed);
        var failing = AddTo(queue, "missing.bin", serve: false);
        var next = AddTo(queue, "a.bin");
        var failures = 0;
        var completed = 0;
        Core.Downloads.ItemFailed += i => { if (i.Id == failing.Id) Interlocked.Increment(ref failures); };
        Queues.QueueCompleted += (q, _) => { if (q.Id == queue.Id) Interlocked.Increment(ref completed); };

        Queues.StartQueue(queue.Id);

        await UntilAsync(() => Volatile.Read(ref completed) > 0);
        await Task.Delay(200);
        Assert.Equal(retryFailed + 1, failures);
        Assert.Equal(DownloadStatus.Failed, Core.Downloads.Find(failing.Id)!.Status);
        Assert.Equal(DownloadStatus.Completed, Core.Downloads.Find(next.Id)!.Status);
    }

    [Fact]
    public async Task A_queue_with_nothing_to_do_refuses_to_start_but_a_periodic_one_takes_any_file()
    {
        var queue = NewQueue();
        var started = 0;
        Queues.QueueStarted += q => { if (q.Id == queue.Id) Interlocked.Increment(ref started); };

        // A queue with no pending file stays stopped and raises no QueueStarted; across the three
        // StartQueue calls below only one raises it.
        Queues.StartQueue(queue.Id);
        Assert.False(Queues.IsRunning(queue.Id));

        var item = AddTo(queue, "a.bin");
        Queues.StartQueue(queue.Id);
        await UntilAsync(() => !Queues.IsRunning(queue.Id));
        var firstDone = Core.Downloads.Find(item.Id)!.CompletedAt;
        Assert.NotNull(firstDone);

        // Only a complete file: nothing for a regular queue, but a periodic one fetches it again.
        Queues.StartQueue(queue.Id);
        Assert.False(Queues.IsRunning(queue.Id));
        Assert.Equal(1, started);
        // RepeatEveryMinutes makes the queue periodic, so the completed item is fetched again with
        // a later CompletedAt and the queue stays running after that pass.
        queue.Schedule = new ScheduleDefinition { RepeatEveryMinutes = 5 };
        Queues.UpdateQueue(queue);
        Queues.StartQueue(queue.Id);
        Assert.True(Queues.IsRunning(queue.Id));
        await WaitForAsync(Core, item.Id, i => i.Status == DownloadStatus.Completed && i.CompletedAt > firstDone);
        Assert.True(Queues.IsRunning(queue.Id));
    }
}
