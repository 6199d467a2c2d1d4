using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Downloads;

namespace Pelbezo.Tests.Media;

/// <summary>
/// Media pages through CoreServices with the real yt-dlp (linked into the components folder as the catalog
/// names it) against a two-second clip made with ffmpeg and a page on 127.0.0.1 that describes it.
/// </summary>
public sealed class MediaDownloadTests : DownloadTestBase
{
    private readonly byte[] _clip;

    public MediaDownloadTests()
    {
        Directory.CreateDirectory(DataDir);
        var clip = Path.Combine(DataDir, "clip.mp4");
        using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-y",
            "-f", "lavfi", "-i", "testsrc=duration=2:size=160x120:rate=10", "-f", "lavfi", "-i", "sine=duration=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", clip]))!)
        {
            ffmpeg.WaitForExit();
        }
        _clip = File.ReadAllBytes(clip);
        Server.Serve("clip.mp4", _clip);
        Server.Serve("watch.html", Encoding.UTF8.GetBytes($$"""
            <html><head><title>Clip page</title><script type="application/ld+json">
            {"@context":"https://schema.org","@type":"VideoObject","name":"Test clip","duration":"PT2S","contentUrl":"{{Server.Url("clip.mp4")}}"}
            </script></head><body></body></html>
            """));
        var folder = Path.Combine(new AppPaths(DataDir).ComponentsDir, ComponentCatalog.Folder(ComponentKind.YtDlp));
        Directory.CreateDirectory(folder);
        File.CreateSymbolicLink(Path.Combine(folder, ComponentCatalog.Executable(ComponentKind.YtDlp)), "/usr/bin/yt-dlp");
    }

    [Fact]
    public async Task APageIsReadAndItsChosenQualityDownloadsAsAMediaDownload()
    {
        var page = Server.Url("watch.html");

        var info = await Core.Media.ExtractAsync(page, new MediaExtractOptions { NoPlaylist = true }, CancellationToken.None);
        var options = Core.Media.BuildQualityOptions(info);

        Assert.Equal(("Test clip", 2.0), (info.Title, info.Duration));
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
        var done = await WaitForEndAsync(Core, item.Id, 60);

        Assert.Equal(DownloadStatus.Completed, done.Status);
        Assert.Equal(Path.Combine(SaveDir, "Video", "Test clip.mp4"), done.FullPath);
        Assert.Equal(_clip, File.ReadAllBytes(done.FullPath));
        Assert.Equal(_clip.Length, done.TotalBytes);
    }

    [Fact]
    public async Task AnUnreachablePageEndsWithTheNetworkReason()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var page = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/watch.html";
        probe.Stop();

        var ex = await Assert.ThrowsAsync<DownloadException>(() => Core.Media.ExtractAsync(page, new MediaExtractOptions(), CancellationToken.None));
        Assert.Equal(MediaErrorReason.Network, MediaErrors.ReasonOf(ex));

        var item = Core.Downloads.Add(new NewDownloadRequest { Url = page, Kind = DownloadKind.Media, Media = new MediaRequest { PageUrl = page } }, start: true);
        var failed = await WaitForEndAsync(Core, item.Id, 60);

        Assert.Equal((DownloadStatus.Failed, MediaErrorReason.Network, DownloadErrorKind.Network), (failed.Status, failed.ErrorReason, failed.ErrorKind));
    }
}
