using Pelbezo.Core.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Downloads;

/// <summary>The rules the downloads rest on: segments, free names, categories, redirects and retries.</summary>
public sealed class DownloadRulesTests : DownloadTestBase
{
    private const int MiB = 1024 * 1024;

    [Theory]
    [InlineData(20L * MiB, 8, MiB, 8)]
    [InlineData(3L * MiB, 8, MiB, 3)]
    [InlineData(MiB + 1, 8, MiB, 1)]
    [InlineData(10L * MiB + 7, 3, MiB, 3)]
    public void A_file_splits_into_contiguous_segments_no_smaller_than_the_minimum(long total, int connections, long min, int expected)
    {
        var segments = HttpEngine.Split(total, connections, min);

        Assert.Equal(expected, segments.Count);
        Assert.Equal(0, segments[0].Start);
        Assert.Equal(total - 1, segments[^1].End);
        for (int i = 1; i < segments.Count; i++)
            Assert.Equal(segments[i - 1].End + 1, segments[i].Start);
        Assert.All(segments, s => Assert.True(s.End - s.Start + 1 >= min));
    }

    [Fact]
    public void A_taken_name_gets_a_number_whether_a_file_or_a_listed_download_has_it()
    {
        Directory.CreateDirectory(SaveDir);
        File.WriteAllText(Path.Combine(SaveDir, "setup.exe"), "old");
        Core.Settings.Current.Save.UseCategoryFolders = false;

        var first = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("setup.exe") }, start: false);
        var second = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("dir/setup.exe") }, start: false);
        var replacing = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("setup.exe") }, start: false, overwrite: true);

        Assert.Equal("setup (2).exe", first.FileName);
        Assert.Equal("setup (3).exe", second.FileName);
        Assert.Equal("setup.exe", replacing.FileName);
        Assert.True(Core.Downloads.TargetExists(SaveDir, "setup (2).exe"));
        Assert.Equal("setup (4).exe", Core.Downloads.MakeUniqueFileName(SaveDir, "setup.exe"));
    }

    [Theory]
    [InlineData("movie.MP4", "Video")]
    [InlineData("backup.tar.gz", "Compressed")]
    [InlineData("song.flac", "Music")]
    [InlineData("README", "General")]
    [InlineData("report 2.0", "General")]
    [InlineData("part.r07", "custom-split")]
    [InlineData("paper.pdf", "custom-split")]
    public void A_file_goes_to_the_category_of_its_extension_with_the_users_own_first(string fileName, string key)
    {
        var categories = Category.CreateDefaults("/downloads");
        categories.Add(new Category { Key = "custom-split", Folder = "/split", Extensions = ["r*", "pdf"] });

        Assert.Equal(key, CategoryRules.Resolve(categories, fileName));
    }

    [Fact]
    public async Task A_redirect_is_followed_to_the_file_and_its_name_with_the_requests_headers()
    {
        byte[] body = RangeFileServer.RandomBytes(200 * 1024, seed: 6);
        Server.Serve("files/real-name.zip", body).Redirect("get", "/files/real-name.zip");
        var request = new NewDownloadRequest
        {
            Url = Server.Url("get"), UserAgent = "PelbezoTest/1", Referrer = Server.Url("page"), Cookies = "session=abc",
            Headers = new() { ["X-Token"] = "t1" },
        };

        var probe = await Core.Downloads.ProbeAsync(request, CancellationToken.None);
        request.FileName = probe.FileName;
        var item = Core.Downloads.Add(request, start: true);
        item = await WaitForEndAsync(Core, item.Id);

        Assert.Equal(Server.Url("files/real-name.zip"), probe.FinalUrl!.AbsoluteUri);
        Assert.Equal(body.Length, probe.TotalBytes);
        Assert.True(probe.AcceptRanges);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal("Compressed", item.Category);
        Assert.Equal(body, await File.ReadAllBytesAsync(item.FullPath));
        var sent = Server.LastHeaders("files/real-name.zip")!;
        Assert.Equal(("PelbezoTest/1", Server.Url("page"), "session=abc", "t1"), (sent["User-Agent"], sent["Referer"], sent["Cookie"], sent["X-Token"]));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(int.MaxValue, false)]
    public async Task A_failing_server_is_retried_the_configured_number_of_times(int failures, bool completes)
    {
        Core.Settings.Current.Connection.RetryCount = 2;
        Server.Serve("busy.bin", RangeFileServer.RandomBytes(100 * 1024, seed: 7), failFirst: failures);

        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("busy.bin") }, start: true);
        item = await WaitForEndAsync(Core, item.Id);

        Assert.Equal(completes ? DownloadStatus.Completed : DownloadStatus.Failed, item.Status);
        if (!completes)
        {
            Assert.Equal(DownloadErrorKind.ServerError, item.ErrorKind);
            Assert.Contains("HTTP 503", item.ErrorMessage);
            Assert.Equal(3, Server.Gets("busy.bin"));
        }
    }
}
