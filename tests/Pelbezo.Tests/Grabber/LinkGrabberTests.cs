/*
 * Runs LinkGrabber against a LocalHttpServer, and in one case against a raw TCP listener that
 * hangs up mid-page. The tests check how links are resolved, deduplicated, classified into
 * GrabbedLinkKind by the category list, filtered by file type, and size-probed. They also check
 * that a failing start page throws while a failing deeper page is only recorded in Errors.
 * ClassifyLinks is checked separately, since it classifies links the browser supplies without
 * fetching anything.
 */
using System.Net;
using System.Net.Sockets;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Grabber;

public sealed class LinkGrabberTests
{
    /// <summary>
    /// Default categories rooted at "/downloads", which decide the kind each file extension maps
    /// to.
    /// </summary>
    private static readonly IReadOnlyList<Category> Categories = Category.CreateDefaults("/downloads");

    [Fact]
    public async Task A_local_page_is_grabbed_with_its_links_classified_and_sizes_probed()
    {
        // The page covers markup in anchor text, a fragment on a link, an anchor that is never
        // closed, an image with alt text, a sub-page, in-page and mail links, a link to another
        // host, and a repeated archive link. The older page links back to that same archive.
        using var server = new LocalHttpServer()
            .Map("releases/", """
                <html><head><title>Releases &amp; notes</title></head><body>
                <a href="app-1.2.zip">The <b>app</b></a> <a href='/media/intro.mp4#t=3'>Intro</a>
                <a href="guide.pdf">Guide <a href="setup.exe">Setup</a> <a href="live.m3u8">Live</a>
                <img src="shot.png" alt="Screenshot"> <a href="older/">Older</a> <a href="#top">Top</a>
                <a href="mailto:a@example.org">Mail</a> <a href="https://elsewhere.example/other/">Other site</a>
                <a href="app-1.2.zip">Duplicate</a>
                </body></html>
                """)
            .Map("releases/older/", """<a href="app-1.1.7z">1.1</a> <a href="../app-1.2.zip">again</a>""")
            .Map("releases/app-1.2.zip", new byte[1234])
            .Map("media/intro.mp4", new byte[5000], "video/mp4")
            .Map("releases/older/app-1.1.7z", new byte[77]);
        using var http = new HttpClient();
        var reports = new List<GrabberProgress>();

        // Depth 1 follows links one level below the start page. ProbeSizes asks the server for
        // each file's size, and SyncProgress records each report into the list as it is raised.
        var result = await LinkGrabber.ScanAsync(http, new Uri(server.BaseUrl + "releases/"),
            new GrabberOptions { Depth = 1, ProbeSizes = true }, Categories, new SyncProgress<GrabberProgress>(reports.Add), CancellationToken.None);

        Assert.Equal("Releases & notes", result.Title);
        // Two pages: the start page and "older/"; the other host's page is not counted.
        Assert.Equal(2, result.PagesScanned);
        // Keyed by file name, or by URL for page links that have none. ToDictionary would throw on
        // a repeated key, so this also checks that duplicates were merged.
        var byName = result.Links.ToDictionary(l => l.FileName ?? l.Url);
        Assert.Equal(GrabbedLinkKind.Archive, byName["app-1.2.zip"].Kind);
        Assert.Equal("The app", byName["app-1.2.zip"].Text);
        Assert.Equal(1234, byName["app-1.2.zip"].Size);
        Assert.Equal(GrabbedLinkKind.Video, byName["intro.mp4"].Kind);
        // The "#t=3" fragment is gone and the root-relative href is resolved against the server.
        Assert.Equal(server.BaseUrl + "media/intro.mp4", byName["intro.mp4"].Url);
        Assert.Equal(5000, byName["intro.mp4"].Size);
        Assert.Equal("video/mp4", byName["intro.mp4"].ContentType);
        Assert.Equal(GrabbedLinkKind.Document, byName["guide.pdf"].Kind); // its anchor is never closed
        Assert.Equal(GrabbedLinkKind.Program, byName["setup.exe"].Kind);
        Assert.Equal(GrabbedLinkKind.M3u8, byName["live.m3u8"].Kind);
        Assert.Equal(GrabbedLinkKind.Image, byName["shot.png"].Kind);
        Assert.Equal("Screenshot", byName["shot.png"].Text);
        // A directory link has no file name, so it is looked up by its full URL.
        Assert.Equal(GrabbedLinkKind.Page, byName[server.BaseUrl + "releases/older/"].Kind);
        Assert.Equal(77, byName["app-1.1.7z"].Size);
        // FoundOn is the page where the link was read, here the deeper page.
        Assert.Equal(server.BaseUrl + "releases/older/", byName["app-1.1.7z"].FoundOn);
        Assert.Null(byName["guide.pdf"].Size); // the server has no such file
        Assert.Single(result.Links, l => l.FileName == "app-1.2.zip");
        Assert.DoesNotContain(result.Links, l => l.Url.StartsWith("mailto:") || l.Url.Contains("#top"));
        // The other site's page is listed but not read.
        Assert.DoesNotContain(server.Requests, r => r.Contains("other"));
        // Progress reports name the page being read, including the deeper one.
        Assert.Contains(reports, p => p.CurrentUrl.EndsWith("/older/"));
    }

    [Fact]
    public async Task File_types_keep_only_those_files_and_a_refused_start_page_says_its_status()
    {
        using var server = new LocalHttpServer()
            .Map("page", """<a href="a.zip">a</a><a href="b.pdf">b</a><a href="c/">c</a>""")
            .Map("secret", "no", "text/plain", 403);
        using var http = new HttpClient();

        // ".PDF" matches "b.pdf" regardless of case and dot. The zip is filtered out, but the "c/"
        // page link survives with a null file name.
        var result = await LinkGrabber.ScanAsync(http, new Uri(server.BaseUrl + "page"),
            new GrabberOptions { FileTypes = [".PDF"] }, Categories, null, CancellationToken.None);
        Assert.Equal(["b.pdf", null], result.Links.Select(l => l.FileName));

        // A start page answered with 403 throws instead of yielding an empty result, and the
        // message carries the status code.
        var error = await Assert.ThrowsAsync<GrabberException>(() => LinkGrabber.ScanAsync(http,
            new Uri(server.BaseUrl + "secret"), new GrabberOptions(), Categories, null, CancellationToken.None));
        Assert.Contains("HTTP 403", error.Message);
    }

    [Fact]
    public async Task A_deeper_page_whose_connection_drops_is_listed_as_an_error_and_the_scan_goes_on()
    {
        // A server that sends the headers and part of the page, then hangs up.
        using var dropping = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free loopback port, read back when the URL is built.
        dropping.Start();
        _ = Task.Run(async () =>
        {
            using var client = await dropping.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Reads the request once before answering, so the response follows what the client
            // sent.
            await stream.ReadAsync(new byte[4096]);
            // Declares 1000 bytes but sends only a few. Disposing the client then closes the
            // connection, so reading the body fails partway.
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 1000\r\n\r\n<a href="u8.ToArray());
        });
        var broken = $"http://127.0.0.1:{((IPEndPoint)dropping.LocalEndpoint).Port}/broken/";
        using var server = new LocalHttpServer().Map("page", $"""<a href="a.zip">a</a><a href="{broken}">b</a>""");
        using var http = new HttpClient();

        var result = await LinkGrabber.ScanAsync(http, new Uri(server.BaseUrl + "page"),
            new GrabberOptions { Depth = 1 }, Categories, null, CancellationToken.None);

        // The broken page still counts as scanned, and its failure becomes the single error entry,
        // which starts with its URL.
        Assert.Equal(2, result.PagesScanned);
        Assert.StartsWith(broken, Assert.Single(result.Errors));
        Assert.Contains(result.Links, l => l.FileName == "a.zip");
    }

    [Fact]
    public void Links_from_the_browser_are_resolved_and_classified_by_the_users_categories()
    {
        var categories = Category.CreateDefaults("/downloads");
        // Adding "bin" to the user's Video category shows that classification follows the category
        // list passed in.
        categories.Single(c => c.Key == "Video").Extensions.Add("bin");

        var result = LinkGrabber.ClassifyLinks(["movie.bin", "https://cdn.example/x.flac?sig=1", "javascript:void(0)", "movie.bin"],
            new Uri("https://site.example/watch/"), categories);

        // "movie.bin" is resolved against the page URI, the javascript: link is dropped, and the
        // repeat appears once. The query string does not stop ".flac" from being read as audio.
        Assert.Equal(["https://site.example/watch/movie.bin", "https://cdn.example/x.flac?sig=1"], result.Links.Select(l => l.Url));
        Assert.Equal([GrabbedLinkKind.Video, GrabbedLinkKind.Audio], result.Links.Select(l => l.Kind));
    }
}
