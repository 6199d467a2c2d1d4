/*
 * Runs real downloads through the core services against a local RangeFileServer and checks the
 * finished files and the server's counters. Each test adds a NewDownloadRequest and waits on the
 * item through WaitForEndAsync or WaitForAsync. It then checks the item's status, the saved bytes
 * and what the server saw. Together the tests cover splitting into segments, a server without
 * ranges, pausing and resuming across a restart, queueing under the concurrency limit, recovery
 * after a kill, a missing file, and the speed limits.
 */
using System.Diagnostics;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Downloads;

/// <summary>Adding an address and getting the file, through CoreServices as the app runs it.</summary>
public sealed class DownloadManagerTests : DownloadTestBase
{
    [Fact]
    public async Task A_large_file_with_ranges_arrives_whole_over_several_connections()
    {
        // A 20 MiB random body served with ranges.
        byte[] body = RangeFileServer.RandomBytes(20 * 1024 * 1024);
        Server.Serve("big.bin", body, bytesPerSecond: 8 * 1024 * 1024);

        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("big.bin") }, start: true);
        item = await WaitForEndAsync(Core, item.Id);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // The file is saved under SaveDir with the name taken from the address.
        Assert.Equal(Path.Combine(SaveDir, "big.bin"), item.FullPath);
        Assert.Equal(body, await File.ReadAllBytesAsync(item.FullPath));
        // The part file must be gone once the download completes.
        Assert.False(File.Exists(item.PartPath));
        // MostOpen is the largest number of connections the server had open at once for that file.
        Assert.True(Server.MostOpen("big.bin") > 1, "one connection at a time");
        Assert.True(item.Transfer.Segments.Count > 1);
    }

    [Fact]
    public async Task A_server_without_ranges_gets_one_connection()
    {
        byte[] body = RangeFileServer.RandomBytes(3 * 1024 * 1024, seed: 2);
        // A server that ignores ranges answers the probe's one-byte GET with a full 200, so the
        // engine reports no range support.
        Server.Serve("plain.bin", body, ranges: false);

        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("plain.bin") }, start: true);
        item = await WaitForEndAsync(Core, item.Id);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(body, await File.ReadAllBytesAsync(item.FullPath));
        Assert.Equal(1, Server.MostOpen("plain.bin"));
        Assert.False(item.Transfer.ResumeSupported);
    }

    [Fact]
    public async Task A_paused_download_resumes_where_it_stopped_also_after_a_restart()
    {
        const int size = 8 * 1024 * 1024;
        byte[] body = RangeFileServer.RandomBytes(size, seed: 3);
        Server.Serve("resume.bin", body, bytesPerSecond: 1024 * 1024);
        // Eight MiB served at 1 MiB per second over two connections gives enough time to pause
        // midway.
        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("resume.bin"), Connections = 2 }, start: true);

        // Paused midway, started again, paused again.
        var running = await WaitForAsync(Core, item.Id, i => i.CurrentDownloaded > size / 8);
        Assert.True(running.Speed > 0 && running.EtaSeconds > 0);
        Assert.Contains(running.Transfer.LiveSegments, s => s.Active && s.Downloaded > 0);
        Core.Downloads.Pause(item.Id);
        item = await WaitForEndAsync(Core, item.Id);
        Assert.Equal(DownloadStatus.Paused, item.Status);
        // The second run must pass this count by another 1 MiB before it is paused again.
        long before = item.DownloadedBytes;
        Core.Downloads.Start(item.Id);
        await WaitForAsync(Core, item.Id, i => i.CurrentDownloaded > before + size / 8);
        Core.Downloads.Pause(item.Id);
        item = await WaitForEndAsync(Core, item.Id);
        Assert.True(item.DownloadedBytes < size);

        // A new CoreServices reads the list back and finishes from there.
        await Core.DisposeAsync();
        // Served again without the throttle, and with counters reset so BytesSent counts only what
        // came after the restart.
        Server.Serve("resume.bin", body);
        Server.ResetCounters();
        await using var again = await NewCoreAsync();
        var reloaded = again.Downloads.Find(item.Id)!;
        Assert.Equal(DownloadStatus.Paused, reloaded.Status);
        again.Downloads.Start(item.Id);
        reloaded = await WaitForEndAsync(again, item.Id);

        Assert.Equal(DownloadStatus.Completed, reloaded.Status);
        Assert.Equal(body, await File.ReadAllBytesAsync(reloaded.FullPath));
        // Sending fewer than the full 8 MiB after the restart shows that only missing ranges were
        // fetched.
        Assert.True(Server.BytesSent < size, $"{Server.BytesSent} bytes fetched again of {size}");
    }

    [Fact]
    public async Task Downloads_beyond_the_settings_limit_wait_their_turn()
    {
        Core.Settings.Current.Connection.MaxConcurrentDownloads = 1;
        Server.Serve("one.bin", RangeFileServer.RandomBytes(256 * 1024), bytesPerSecond: 512 * 1024)
              .Serve("two.bin", RangeFileServer.RandomBytes(256 * 1024), bytesPerSecond: 512 * 1024);
        var idle = new TaskCompletionSource();
        // TrySetResult tolerates the event firing more than once.
        Core.Downloads.AllIdle += () => idle.TrySetResult();

        var one = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("one.bin") }, start: true);
        var two = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("two.bin") }, start: true);
        // With the limit at 1, the second download is queued at once.
        Assert.Equal(DownloadStatus.Queued, two.Status);
        Assert.Equal(1, Core.Downloads.ActiveCount);
        // WaitAsync throws TimeoutException if the manager is still busy after 30 seconds.
        await idle.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(DownloadStatus.Completed, one.Status);
        Assert.Equal(DownloadStatus.Completed, two.Status);
        // The second download must not start before the first completes.
        Assert.True(two.LastTryAt >= one.CompletedAt);
    }

    [Fact]
    public async Task Downloads_still_waiting_when_the_app_was_killed_come_back_paused_and_start_all_runs_them()
    {
        Core.Settings.Current.Connection.MaxConcurrentDownloads = 1;
        byte[] body = RangeFileServer.RandomBytes(1024 * 1024, seed: 5);
        // At 128 KiB per second, one.bin takes about eight seconds, so two.bin is still queued
        // when the list is saved.
        Server.Serve("one.bin", body, bytesPerSecond: 128 * 1024).Serve("two.bin", body);
        var one = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("one.bin") }, start: true);
        var two = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("two.bin") }, start: true);
        Assert.Equal(DownloadStatus.Queued, two.Status);

        // The list as last saved before the kill: a clean stop would have saved it once more.
        string list = new DownloadListStore(new AppPaths(DataDir)).FilePath;
        await Core.Downloads.FlushAsync();
        byte[] saved = await File.ReadAllBytesAsync(list);
        await Core.DisposeAsync();
        // Writing back the earlier bytes undoes the save made by DisposeAsync, leaving two.bin
        // recorded as queued.
        await File.WriteAllBytesAsync(list, saved);
        Server.Serve("one.bin", body);
        await using var again = await NewCoreAsync();
        // A download that was still queued is reloaded as Paused, not started on its own.
        Assert.Equal(DownloadStatus.Paused, again.Downloads.Find(two.Id)!.Status);
        again.Downloads.StartAll();

        Assert.Equal(DownloadStatus.Completed, (await WaitForEndAsync(again, two.Id)).Status);
        Assert.Equal(DownloadStatus.Completed, (await WaitForEndAsync(again, one.Id)).Status);
    }

    [Fact]
    public async Task A_missing_file_fails_as_not_found()
    {
        // gone.zip is never served, so the server answers 404 and StatusError yields NotFound with
        // "HTTP 404" in the message.
        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("gone.zip") }, start: true);
        item = await WaitForEndAsync(Core, item.Id);

        Assert.Equal(DownloadStatus.Failed, item.Status);
        Assert.Equal(DownloadErrorKind.NotFound, item.ErrorKind);
        Assert.Contains("HTTP 404", item.ErrorMessage);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_speed_limit_keeps_the_average_under_it(bool global)
    {
        const int limit = 512 * 1024;
        // The body is 768 KiB, so at 512 KiB per second it needs at least 1.5 seconds.
        byte[] body = RangeFileServer.RandomBytes(3 * limit / 2, seed: 4);
        Server.Serve("limited.bin", body);
        // Left stopped so the limit is in place before the first byte.
        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("limited.bin") }, start: false);
        if (global)
        {
            // The engine's global SpeedLimiter reads these settings on each call, so they apply
            // without a restart.
            Core.Settings.Current.Connection.SpeedLimiterEnabled = true;
            Core.Settings.Current.Connection.GlobalSpeedLimit = limit;
        }
        else
        {
            Core.Downloads.SetSpeedLimit(item.Id, limit);
        }

        var watch = Stopwatch.StartNew();
        Core.Downloads.Start(item.Id);
        item = await WaitForEndAsync(Core, item.Id);
        watch.Stop();

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // The allowed margin is 5%: 786432 bytes in 1.5 s is 524288 B/s, and the ceiling is about
        // 550502 B/s.
        Assert.True(body.Length / watch.Elapsed.TotalSeconds <= limit * 1.05, $"{body.Length / watch.Elapsed.TotalSeconds:0} B/s");
    }
}
