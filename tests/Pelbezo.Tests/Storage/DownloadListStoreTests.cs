/*
 * Saves download items through DownloadListStore into a fresh temporary data folder and reads them
 * back with a second store, checking which fields survive the trip. The first test covers a paused
 * file item with headers, error and per-segment progress, and a media item with its request and
 * stream state. The second test checks what Load does when the list on disk is cut off
 * mid-document: it returns no items, and the broken file is moved aside unchanged under a "bad"
 * name.
 */
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;

namespace Pelbezo.Tests.Storage;

/// <summary>The download list in the data folder, as the download manager loads and flushes it.</summary>
public sealed class DownloadListStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and
    /// cannot see another test's list.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-list-").FullName;

    /// <summary>
    /// Removes the folder and everything the store wrote or moved aside in it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Items_round_trip_with_their_segments_and_media_state()
    {
        var paths = new AppPaths(_dir);
        // LiveDownloaded (1700) and LiveSegments are set apart from the persisted progress (1500
        // bytes over two segments) so the test can tell which of them the store writes.
        var file = new DownloadItem
        {
            Url = "http://127.0.0.1/file.zip", FileName = "file.zip", SaveDirectory = _dir, Category = "Compressed",
            TotalBytes = 3000, DownloadedBytes = 1500, LiveDownloaded = 1700, Status = DownloadStatus.Paused,
            QueueId = QueueDefinition.MainQueueId, Headers = new() { ["X-Token"] = "a" },
            ErrorKind = DownloadErrorKind.Forbidden, ErrorMessage = "HTTP 403",
            Transfer = new TransferState
            {
                TotalBytes = 3000, ResumeSupported = true, FinalUrl = "http://127.0.0.1/real.zip",
                Segments = { new SegmentState { Start = 0, End = 1499, Downloaded = 1000 }, new SegmentState { Start = 1500, End = 2999, Downloaded = 500 } },
                LiveSegments = [new SegmentSnapshot(0, 1499, 1100, true, 10)],
            },
        };
        var media = new DownloadItem
        {
            Url = "http://127.0.0.1/watch?v=1", Kind = DownloadKind.Media, FileName = "clip.mp4", SaveDirectory = _dir,
            Status = DownloadStatus.Error, ErrorReason = MediaErrorReason.SignInRequired,
            Media = new MediaRequest
            {
                PageUrl = "http://127.0.0.1/watch?v=1", FormatSelector = "bv*+ba", AudioOnly = false, SubtitleLanguages = ["en"],
                SniffedStreams = [new SniffedStream { Url = "http://127.0.0.1/a.m3u8", Kind = "hls" }],
                Streams = [new MediaStreamState { Role = "video", Ext = "mp4", Completed = true, Transfer = new TransferState { TotalBytes = 10, Segments = { new SegmentState { Start = 0, End = 9, Downloaded = 10 } } } }],
            },
        };

        // Load runs on a second, fresh store, so the items can only come from what SaveAsync put
        // on disk, not from the first store's instance state.
        await new DownloadListStore(paths).SaveAsync([file, media]);
        var loaded = new DownloadListStore(paths).Load();

        Assert.Equal(2, loaded.Count);
        var f = loaded[0];
        Assert.Equal(file.Id, f.Id);
        Assert.Equal(DownloadStatus.Paused, f.Status);
        // 1500 is both DownloadedBytes and the segment sum 1000 + 500, not the live 1700, so the
        // loaded item reports saved progress only.
        Assert.Equal(1500, f.CurrentDownloaded);
        Assert.Equal(DownloadErrorKind.Forbidden, f.ErrorKind);
        Assert.Equal("a", f.Headers!["X-Token"]);
        Assert.Equal("http://127.0.0.1/real.zip", f.Transfer.FinalUrl);
        // Snapshot yields the saved segments in order, compared here as (Start, End, Downloaded)
        // triples.
        Assert.Equal([(0L, 1499L, 1000L), (1500L, 2999L, 500L)], f.Transfer.Snapshot().Select(s => (s.Start, s.End, s.Downloaded)));
        // The live segment given before saving is not brought back by Load.
        Assert.Empty(f.Transfer.LiveSegments);
        var m = loaded[1];
        Assert.Equal(DownloadKind.Media, m.Kind);
        Assert.Equal(MediaErrorReason.LoginRequired, m.ErrorReason);
        Assert.Equal("bv*+ba", m.Media!.FormatSelector);
        Assert.Equal("hls", Assert.Single(m.Media.SniffedStreams!).Kind);
        var stream = Assert.Single(m.Media.Streams);
        Assert.True(stream.Completed);
        Assert.Equal(10, Assert.Single(stream.Transfer.Segments).Downloaded);
    }

    [Fact]
    public void An_unreadable_list_is_kept_aside_and_the_app_starts_empty()
    {
        var paths = new AppPaths(_dir);
        // The text stops after a property name, so it cannot be parsed as JSON.
        File.WriteAllText(paths.DownloadsFile, "[ { \"url\": ");

        var items = new DownloadListStore(paths).Load();

        Assert.Empty(items);
        Assert.False(File.Exists(paths.DownloadsFile));
        // The moved-aside copy must hold exactly the unreadable text, and exactly one such copy
        // may exist.
        Assert.Equal("[ { \"url\": ", File.ReadAllText(Assert.Single(Directory.GetFiles(_dir, "downloads.json.bad-*"))));
    }
}
