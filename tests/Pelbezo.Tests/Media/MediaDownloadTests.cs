/*
 * Runs media pages through CoreServices end to end with the real yt-dlp and local HTTP servers.
 * The constructor renders a two-second clip with ffmpeg and serves it. It also serves a page that
 * names the clip in JSON-LD and a page with two video tags, then links the system yt-dlp in where
 * the component catalog expects it. The tests extract page info, turn it into quality options and
 * queue media downloads. They wait for each item to end and compare its file, status and error
 * reason. One test adds a second listener that demands a cookie, to drive the sign-in retry.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Downloads;

namespace Pelbezo.Tests.Media;

/// <summary>
/// Media pages through CoreServices with the real yt-dlp (linked into the components folder as the catalog
/// names it) against a two-second clip made with ffmpeg and a page on 127.0.0.1 that describes it.
/// </summary>
public sealed class MediaDownloadTests : DownloadTestBase, IDisposable
{
    /// <summary>
    /// The clip's bytes, which downloaded files are compared against.
    /// </summary>
    private readonly byte[] _clip;

    /// <summary>
    /// Used only by the sign-in test, which starts it; Dispose closes it.
    /// </summary>
    private readonly HttpListener _members = new();
    /// <summary>
    /// Kept so the members page can serve the same HTML as watch.html.
    /// </summary>
    private string _page = "";

    public MediaDownloadTests()
    {
        Directory.CreateDirectory(DataDir);
        var clip = Path.Combine(DataDir, "clip.mp4");
        // Builds a 160x120, 10 fps test pattern and a sine tone, each two seconds long, and
        // encodes them as H.264/AAC in yuv420p. -shortest ends at the shorter stream and -y
        // overwrites any existing file.
        using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-y",
            "-f", "lavfi", "-i", "testsrc=duration=2:size=160x120:rate=10", "-f", "lavfi", "-i", "sine=duration=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", clip]))!)
        {
            // Waiting for exit ensures the file is fully written before it is read.
            ffmpeg.WaitForExit();
        }
        _clip = File.ReadAllBytes(clip);
        Server.Serve("clip.mp4", _clip);
        // The $$ raw string keeps the JSON's single braces literal, while the doubled braces
        // insert the clip URL. "PT2S" is an ISO 8601 duration of two seconds, which is where the
        // expected Duration of 2.0 comes from.
        _page = $$"""
            <html><head><title>Clip page</title><script type="application/ld+json">
            {"@context":"https://schema.org","@type":"VideoObject","name":"Test clip","duration":"PT2S","contentUrl":"{{Server.Url("clip.mp4")}}"}
            </script></head><body></body></html>
            """;
        Server.Serve("watch.html", Encoding.UTF8.GetBytes(_page));
        // The second src differs only by a "?2" query, so the page has two distinct video URLs
        // that serve the same file.
        Server.Serve("two.html", Encoding.UTF8.GetBytes(
            $"""<html><head><title>Two clips</title></head><body><video src="{Server.Url("clip.mp4")}"></video><video src="{Server.Url("clip.mp4")}?2"></video></body></html>"""));
        var folder = Path.Combine(new AppPaths(DataDir).ComponentsDir, ComponentCatalog.Folder(ComponentKind.YtDlp));
        Directory.CreateDirectory(folder);
        // A symbolic link under the catalog's folder and executable name makes the components
        // lookup resolve to the system yt-dlp.
        File.CreateSymbolicLink(Path.Combine(folder, ComponentCatalog.Executable(ComponentKind.YtDlp)), "/usr/bin/yt-dlp");
    }

    [Fact]
    public async Task APageIsReadAndItsChosenQualityDownloadsAsAMediaDownload()
    {
        var page = Server.Url("watch.html");

        var info = await Core.Media.ExtractAsync(page, new MediaExtractOptions { NoPlaylist = true }, CancellationToken.None);
        var options = Core.Media.BuildQualityOptions(info);

        Assert.Equal(("Test clip", 2.0), (info.Title, info.Duration));
        // The page names a single file, so extraction yields exactly one format, and the video
        // option uses it directly.
        var format = Assert.Single(info.Formats);
        var video = Assert.Single(options, o => o.Kind == "video");
        Assert.Equal((format.FormatId, true), (video.VideoFormatId, video.IsDirect));
        Assert.Contains(options, o => o is { Kind: "audio", AudioFormat: "mp3" });

        var item = Core.Downloads.Add(new NewDownloadRequest
        {
            Url = page,
            Kind = DownloadKind.Media,
            Media = new MediaRequest { PageUrl = page, Title = info.Title, VideoFormatId = video.VideoFormatId, Container = video.Container },
        }, start: true);
        // Waits up to 60 seconds for the item to complete or fail.
        var done = await WaitForEndAsync(Core, item.Id, 60);

        Assert.Equal(DownloadStatus.Completed, done.Status);
        // The file lands in the Video category folder under SaveDir, named from the title and the
        // container's extension.
        Assert.Equal(Path.Combine(SaveDir, "Video", "Test clip.mp4"), done.FullPath);
        // The direct format is saved unchanged, so both its bytes and its byte count match the
        // clip.
        Assert.Equal(_clip, File.ReadAllBytes(done.FullPath));
        Assert.Equal(_clip.Length, done.TotalBytes);
    }

    [Fact]
    public async Task AnAudioChoiceIsConvertedToMp3WhileTheItemShowsProcessing()
    {
        var page = Server.Url("watch.html");
        var info = await Core.Media.ExtractAsync(page, new MediaExtractOptions { NoPlaylist = true }, CancellationToken.None);
        var mp3 = Core.Media.BuildQualityOptions(info).First(o => o is { AudioFormat: "mp3", AudioBitrateKbps: 128 });
        var statuses = new List<DownloadStatus>();
        // ItemChanged can be raised from other threads, so the list is locked both when added to
        // and when read.
        Core.Downloads.ItemChanged += i => { lock (statuses) statuses.Add(i.Status); };

        var item = Core.Downloads.Add(new NewDownloadRequest
        {
            Url = page,
            Kind = DownloadKind.Media,
            Media = new MediaRequest { PageUrl = page, Title = info.Title, AudioOnly = true, AudioFormatId = mp3.AudioFormatId, AudioFormat = "mp3", AudioBitrateKbps = 128 },
        }, start: true);
        var done = await WaitForEndAsync(Core, item.Id, 60);

        Assert.Equal((DownloadStatus.Completed, "Test clip.mp3"), (done.Status, done.FileName));
        // A file starting with an ID3 tag shows the audio was converted to MP3, not saved as the
        // clip's AAC.
        Assert.Equal("ID3"u8.ToArray(), File.ReadAllBytes(done.FullPath)[..3]);
        // Processing has to appear somewhere in the status history, since the conversion runs
        // after the transfer.
        lock (statuses) Assert.Contains(DownloadStatus.Processing, statuses);
    }

    [Fact]
    public async Task APageWithTwoVideosListsBothAndReadsEachAlone()
    {
        var page = Server.Url("two.html");
        var streamed = new List<PlaylistEntry>();

        var first = await Core.Media.ExtractAsync(page, new MediaExtractOptions { NoPlaylist = true }, CancellationToken.None);
        // Entry 2 is read on its own; its title is the page title with the index appended.
        var second = await Core.Media.ExtractEntryAsync(page, new MediaExtractOptions(), 2, CancellationToken.None);
        var list = await Core.Media.ExtractPlaylistAsync(page, new MediaExtractOptions(), streamed.Add, null, CancellationToken.None);

        // Even with NoPlaylist only the first video is read, but the entry count still reports
        // both.
        Assert.Equal((1, 2), (first.EntryIndex, first.EntryCount));
        Assert.Equal(("Two clips (2)", 2), (second.Title, second.EntryIndex));
        Assert.Equal(("Two clips", 2), (list.Title, list.TotalCount));
        // The callback receives each entry as it is found, in page order.
        Assert.Equal([1, 2], streamed.Select(e => e.Index));
        // Each entry keeps the page URL, not the video's own URL.
        Assert.All(streamed, e => Assert.Equal(page, e.Url));
    }

    [Fact]
    public async Task TheBrowsersQualityMenuGetsThePagesOptionsAndAskingAgainIsAnsweredFromTheCache()
    {
        var page = Server.Url("watch.html");
        var formats = new MediaFormatsService(Core.Media, Core.Paths, Core.Settings);

        var answer = await formats.GetAsync(page, [], CancellationToken.None);
        // The page's request count is recorded after the first call so the second call can be
        // shown to fetch nothing.
        var reads = Server.Gets("watch.html");
        var again = await formats.GetAsync(page, [], CancellationToken.None);

        Assert.Equal("Test clip", (string?)answer["title"]);
        var options = answer["options"]!.AsArray();
        Assert.Single(options, o => (string?)o!["kind"] == "video" && !string.IsNullOrEmpty((string?)o["videoFormatId"]));
        Assert.Contains(options, o => (string?)o!["kind"] == "audio");
        Assert.Equal(answer.ToJsonString(), again.ToJsonString());
        // No new request for the page means the second answer came from the cache.
        Assert.Equal(reads, Server.Gets("watch.html"));
    }

    [Fact]
    public async Task ADownloadThatNeedsASignInIsRetriedOnceWithTheBrowserCookies()
    {
        var page = StartMembersPage();
        // The retry answers the failure event, as the notification router calls it.
        var failure = new TaskCompletionSource<DownloadItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        Core.Downloads.ItemFailed += i => failure.TrySetResult(i);
        var item = Core.Downloads.Add(new NewDownloadRequest { Url = page, Kind = DownloadKind.Media, Media = new MediaRequest { PageUrl = page, Title = "Members clip" } }, start: true);
        var failed = await failure.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal((DownloadStatus.Failed, MediaErrorReason.NeedsSignIn), (failed.Status, failed.ErrorReason));

        var asked = new List<string>();
        var retry = new MediaSignInRetry(Core.Downloads, Core.Settings, Core.Paths, () => (url, _) =>
        {
            asked.Add(url);
            return Task.FromResult<IReadOnlyList<NetscapeCookie>>([new NetscapeCookie { Domain = "127.0.0.1", Name = "session", Value = "ok" }]);
        });

        // TryAsync returning true means the item was restarted with the cookies, which the
        // following wait then sees finish.
        Assert.True(await retry.TryAsync(failed));
        var done = await WaitForEndAsync(Core, item.Id, 60);

        Assert.Equal([page], asked);
        Assert.Equal(DownloadStatus.Completed, done.Status);
        Assert.Equal(_clip, File.ReadAllBytes(done.FullPath));
        // A completed item is not retried.
        Assert.False(await retry.TryAsync(done));
    }

    /// <summary>A page on 127.0.0.1 that answers 401 unless the request carries the session cookie.</summary>
    private string StartMembersPage()
    {
        // Binding port 0 lets the OS pick a free port, which is released so HttpListener can take
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _members.Prefixes.Add(prefix);
        _members.Start();
        var body = Encoding.UTF8.GetBytes(_page);
        // Serves requests until the listener is closed. The exceptions a close raises while
        // waiting end the loop quietly.
        _ = Task.Run(async () =>
        {
            while (_members.IsListening)
            {
                HttpListenerContext context;
                try { context = await _members.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                var signedIn = context.Request.Headers["Cookie"]?.Contains("session=ok", StringComparison.Ordinal) == true;
                // Without the session cookie the answer is 401 with an empty body, which yt-dlp's
                // failure is expected to be reported as NeedsSignIn.
                context.Response.StatusCode = signedIn ? 200 : 401;
                context.Response.ContentType = "text/html";
                if (signedIn) context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return prefix + "members.html";
    }

    [Fact]
    public async Task AnUnreachablePageEndsWithTheNetworkReason()
    {
        // A port found free and then released has nothing listening, so connecting to it fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var page = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/watch.html";
        probe.Stop();

        var ex = await Assert.ThrowsAsync<DownloadException>(() => Core.Media.ExtractAsync(page, new MediaExtractOptions(), CancellationToken.None));
        Assert.Equal(MediaErrorReason.Network, MediaErrors.ReasonOf(ex));

        var item = Core.Downloads.Add(new NewDownloadRequest { Url = page, Kind = DownloadKind.Media, Media = new MediaRequest { PageUrl = page } }, start: true);
        var failed = await WaitForEndAsync(Core, item.Id, 60);

        // The Network reason carries through to a failed item whose error kind is also Network.
        Assert.Equal((DownloadStatus.Failed, MediaErrorReason.Network, DownloadErrorKind.Network), (failed.Status, failed.ErrorReason, failed.ErrorKind));
    }

    public void Dispose() => _members.Close();
}
