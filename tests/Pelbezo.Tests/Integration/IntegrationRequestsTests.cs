/*
 * Checks how IntegrationRequests reads JSON sent by the browser extension into download, batch,
 * grab-links and media requests. Addresses that are not accepted web addresses are refused with an
 * error code, and unusable headers, cookies and streams are dropped. GrabLinksAssembler joins
 * chunked grab-links messages into one page once the last chunk arrives.
 */
using System.Text.Json.Nodes;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;

namespace Pelbezo.Tests.Integration;

public sealed class IntegrationRequestsTests
{
    private static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();

    [Fact]
    public void A_browser_download_becomes_a_request_and_what_is_not_a_web_address_is_refused()
    {
        // "Bad Name" has a space and "X-Split" holds a line break, so only "X-Token" survives as a
        // header. "size" becomes KnownSize and the source is marked "browser".
        Assert.True(IntegrationRequests.TryGetDownload(Json("""
            {"url":"https://a.example/f.zip","referrer":"https://a.example/","fileName":"f.zip","size":12,"silent":true,
             "pageTitle":"Files","cookies":"s=1","headers":{"X-Token":"t","Bad Name":"x","X-Split":"a\r\nb"}}
            """), out var download, out _));
        var r = download.Request;
        Assert.Equal(("https://a.example/f.zip", "https://a.example/", "f.zip", 12L, "s=1", "browser"),
            (r.Url, r.Referrer, r.FileName, r.KnownSize, r.Cookies, r.Source));
        Assert.Equal(["X-Token"], r.Headers!.Keys);
        Assert.True(download.Silent);
        Assert.Equal("Files", download.PageTitle);

        // A javascript: address, a non-string url and a missing url all give the same "bad_url"
        // code.
        foreach (var bad in new[] { """{"url":"javascript:alert(1)"}""", """{"url":42}""", "{}" })
        {
            Assert.False(IntegrationRequests.TryGetDownload(Json(bad), out _, out var error));
            Assert.Equal("bad_url", error);
        }
    }

    [Fact]
    public void A_batch_shares_the_pages_details_and_says_why_it_is_empty()
    {
        // A bare string link takes pageUrl as its referrer, while an object link keeps its own.
        // The repeat, the file: address and the number are dropped, and the page's user agent is
        // copied to every link.
        var links = IntegrationRequests.GetBatch(Json("""
            {"pageUrl":"https://a.example/p","userAgent":"UA","links":["https://a.example/1.zip",
             {"url":"https://b.example/2.zip","referrer":"https://b.example/"},"https://a.example/1.zip","file:///etc/passwd",7]}
            """), out var error);
        Assert.Null(error);
        Assert.Equal([("https://a.example/1.zip", "https://a.example/p"), ("https://b.example/2.zip", "https://b.example/")],
            links.Select(l => (l.Url, l.Referrer)));
        Assert.All(links, l => Assert.Equal("UA", l.UserAgent));

        // When links exist but none is accepted the code is "bad_url"; with no data at all it is
        // "no_links".
        Assert.Empty(IntegrationRequests.GetBatch(Json("""{"links":["ftp:nothing","mailto:x@y"]}"""), out error));
        Assert.Equal("bad_url", error);
        Assert.Empty(IntegrationRequests.GetBatch(null, out error));
        Assert.Equal("no_links", error);
    }

    [Fact]
    public void Grab_links_chunks_are_read_and_assembled_into_one_page()
    {
        var assembler = new GrabLinksAssembler();
        // Add returns null until a chunk marked last arrives for the same id (1 here).
        Assert.Null(assembler.Add(1, IntegrationRequests.GetGrabLinks(Json("""
            {"pageUrl":"https://a.example/p","pageTitle":"Page","chunk":0,"last":false,
             "links":[{"url":"https://a.example/1.zip","text":"One"},"https://a.example/2.zip"]}
            """))));
        var done = assembler.Add(1, IntegrationRequests.GetGrabLinks(Json("""
            {"pageUrl":"https://a.example/p","chunk":1,"last":true,"links":["https://a.example/2.zip","javascript:x","https://a.example/3.zip"]}
            """)));

        // The title comes from the first chunk because the last one has none. "2.zip" from both
        // chunks appears once, and the javascript: link is dropped.
        Assert.NotNull(done);
        Assert.Equal(("https://a.example/p", "Page"), (done.PageUrl, done.PageTitle));
        Assert.Equal(["https://a.example/1.zip", "https://a.example/2.zip", "https://a.example/3.zip"], done.Links.Select(l => l.Url));
        Assert.Equal("One", done.Links[0].Text);
    }

    [Fact]
    public void A_final_media_choice_becomes_a_media_download_with_the_chosen_formats()
    {
        Assert.True(IntegrationRequests.TryGetMedia(Json("""
            {"pageUrl":"https://video.example/watch?v=1","title":"Clip","videoFormatId":"137","audioFormatId":"140","final":true,
             "cookies":[{"domain":".video.example","name":"SID","value":"abc","secure":true,"expirationDate":1893456000.5},{"name":"no domain"}],
             "streams":[{"url":"https://cdn.example/m.m3u8","kind":"hls"},{"url":"blob:x"}]}
            """), out var media, out _));
        Assert.True(media.IsFinalChoice);
        // The cookie without a domain is dropped, and expirationDate 1893456000.5 is cut to whole
        // seconds, 1893456000. The blob: stream is dropped too.
        var cookie = Assert.Single(media.Cookies);
        Assert.Equal(("SID", "abc", true, 1893456000L), (cookie.Name, cookie.Value, cookie.Secure, cookie.Expires));
        Assert.Equal("hls", Assert.Single(media.Streams).Kind);

        // The cookies file path is passed in by the caller and copied onto the media request.
        var request = IntegrationRequests.ToDownloadRequest(media, "/cookies/page.txt");
        Assert.Equal(DownloadKind.Media, request.Kind);
        // The video and audio format ids are joined with '+' into one selector, "137+140".
        Assert.Equal(("https://video.example/watch?v=1", "137+140", "/cookies/page.txt", "Clip"),
            (request.Media!.PageUrl, request.Media.FormatSelector, request.Media.CookiesFile, request.Media.Title));

        // A media page is http(s) only, so an ftp page is refused before yt-dlp runs.
        Assert.False(IntegrationRequests.TryGetMedia(Json("""{"pageUrl":"ftp://127.0.0.1/x"}"""), out _, out var error));
        Assert.Equal("bad_url", error);
    }
}
