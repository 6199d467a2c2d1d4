/*
 * Each test drives the download engine in `Core` against a local `RangeFileServer` and checks the
 * outcome. Files are added either unstarted, to check naming, or started and awaited with
 * `WaitForEndAsync`. The tests cover how a free file name is picked, how a redirect is followed,
 * which request headers survive a redirect to another host, and how many times a failing server is
 * retried.
 */
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Downloads;

/// <summary>The rules the downloads rest on: free names, redirects and retries.</summary>
public sealed class DownloadRulesTests : DownloadTestBase
{
    [Fact]
    public void A_taken_name_gets_a_number_whether_a_file_or_a_listed_download_has_it()
    {
        // A real file named setup.exe in the save folder takes the plain name before any download
        // is added.
        Directory.CreateDirectory(SaveDir);
        File.WriteAllText(Path.Combine(SaveDir, "setup.exe"), "old");
        // With category folders off, every name is checked directly in `SaveDir`, so the three
        // downloads compete for the same names.
        Core.Settings.Current.Save.UseCategoryFolders = false;

        // The file holds setup.exe, so this gets (2). The second download has a different URL path
        // but the same file name, and gets (3) because the listed first download already holds
        // (2).
        var first = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("setup.exe") }, start: false);
        var second = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("dir/setup.exe") }, start: false);
        // With `overwrite`, the existing name is kept rather than numbered.
        var replacing = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("setup.exe") }, start: false, overwrite: true);

        Assert.Equal("setup (2).exe", first.FileName);
        Assert.Equal("setup (3).exe", second.FileName);
        Assert.Equal("setup.exe", replacing.FileName);
        // No file named setup (2).exe exists on disk yet, so this shows that a listed download
        // counts as taking a name. Numbering then continues at (4).
        Assert.True(Core.Downloads.TargetExists(SaveDir, "setup (2).exe"));
        Assert.Equal("setup (4).exe", Core.Downloads.MakeUniqueFileName(SaveDir, "setup.exe"));
    }

    [Fact]
    public async Task A_redirect_is_followed_to_the_file_and_its_name_with_the_requests_headers()
    {
        byte[] body = RangeFileServer.RandomBytes(200 * 1024, seed: 6);
        // "get" answers with a 302 to /files/real-name.zip, so the name and size must come from
        // the redirect target.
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

        // The probe reports the URL after the redirect, the full 204,800 bytes, and range support
        // from Accept-Ranges.
        Assert.Equal(Server.Url("files/real-name.zip"), probe.FinalUrl!.AbsoluteUri);
        Assert.Equal(body.Length, probe.TotalBytes);
        Assert.True(probe.AcceptRanges);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal("Compressed", item.Category);
        Assert.Equal(body, await File.ReadAllBytesAsync(item.FullPath));
        // The server records the headers of the last GET for each path, so these are the headers
        // sent after the redirect.
        var sent = Server.LastHeaders("files/real-name.zip")!;
        Assert.Equal(("PelbezoTest/1", Server.Url("page"), "session=abc", "t1"), (sent["User-Agent"], sent["Referer"], sent["Cookie"], sent["X-Token"]));
    }

    [Fact]
    public async Task A_redirect_to_another_host_takes_neither_the_cookies_nor_the_sign_in_along()
    {
        Server.Serve("files/other.zip", RangeFileServer.RandomBytes(1024, seed: 8))
              .Redirect("get", Server.Url("files/other.zip").Replace("127.0.0.1", "localhost"));
        var request = new NewDownloadRequest
        {
            Url = Server.Url("get"), Cookies = "session=abc",
            Headers = new() { ["Authorization"] = "Basic dXNlcjpwYXNz", ["X-Token"] = "t1" },
        };

        var item = await WaitForEndAsync(Core, Core.Downloads.Add(request, start: true).Id);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        var sent = Server.LastHeaders("files/other.zip")!;
        // The cookie and the Authorization header are dropped on the cross-host hop, while the
        // custom X-Token header is still sent.
        Assert.Equal((null, null, "t1"), (sent["Cookie"], sent["Authorization"], sent["X-Token"]));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(int.MaxValue, false)]
    public async Task A_failing_server_is_retried_the_configured_number_of_times(int failures, bool completes)
    {
        // With 2 retries, one 503 is recovered from. `int.MaxValue` failures never run out, so the
        // download must fail.
        Core.Settings.Current.Connection.RetryCount = 2;
        Server.Serve("busy.bin", RangeFileServer.RandomBytes(100 * 1024, seed: 7), failFirst: failures);

        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("busy.bin") }, start: true);
        item = await WaitForEndAsync(Core, item.Id);

        Assert.Equal(completes ? DownloadStatus.Completed : DownloadStatus.Failed, item.Status);
        if (!completes)
        {
            Assert.Equal(DownloadErrorKind.ServerError, item.ErrorKind);
            Assert.Contains("HTTP 503", item.ErrorMessage);
            // The server counts every GET on the path, so with 2 retries three GETs in all are
            // expected.
            Assert.Equal(3, Server.Gets("busy.bin"));
        }
    }
}
