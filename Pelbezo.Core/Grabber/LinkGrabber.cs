/*
 * Walks a site breadth-first from one start page and lists what each page links to. ScanAsync
 * keeps a queue of pages with their depth; each page goes through FetchPageAsync, then
 * ExtractLinks, which resolves every href with Resolve and sorts it with Classify and KindOf. Page
 * links are queued again within the depth and page limits, file links are filtered by extension
 * and kept once across all pages, and ProbeSizesAsync can then fill in sizes in parallel.
 * ClassifyLinks runs the same sorting over links gathered elsewhere. All scan state is local to
 * each call; only the lookup tables and regexes are shared.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Grabber;

/// <summary>
/// The Site Grabber's engine: reads a page, lists what it links to, sorts each link into a kind by its
/// extension (the user's categories first, so an extension they filed under Video is a video here too) and,
/// when asked, follows the page links further and asks the server for each file's size.
/// </summary>
public static partial class LinkGrabber
{
    /// <summary>A page bigger than this is not a page a user scans by hand; reading stops there.</summary>
    private const int MaxPageChars = 8 * 1024 * 1024;

    /// <summary>
    /// ProbeSizesAsync runs at most this many HEAD or range requests at once.
    /// </summary>
    private const int ProbeConcurrency = 4;

    /// <summary>
    /// KindOf checks these before any category or table, so such links are always followed as pages
    /// and never dropped by the file type filter.
    /// </summary>
    private static readonly HashSet<string> PageExtensions =
        ["html", "htm", "xhtml", "shtml", "php", "asp", "aspx", "jsp", "jspx", "cfm", "cgi", "pl"];

    /// <summary>The kinds every extension has even when no category names it.</summary>
    private static readonly Dictionary<string, GrabbedLinkKind> KnownExtensions = Table(
        (GrabbedLinkKind.M3u8, ["m3u8"]),
        (GrabbedLinkKind.Stream, ["mpd", "f4m", "ism", "isml"]),
        (GrabbedLinkKind.Image, ["jpg", "jpeg", "png", "gif", "webp", "bmp", "svg", "ico", "tif", "tiff", "avif", "heic"]),
        (GrabbedLinkKind.Video, ["mp4", "mkv", "webm", "avi", "mov", "wmv", "flv", "m4v", "mpg", "mpeg", "3gp", "ogv"]),
        (GrabbedLinkKind.Audio, ["mp3", "m4a", "aac", "flac", "wav", "ogg", "opus", "wma", "aif", "aiff"]),
        (GrabbedLinkKind.Archive, ["zip", "rar", "7z", "gz", "tar", "tgz", "bz2", "xz", "zst", "iso", "cab"]),
        (GrabbedLinkKind.Document, ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf", "txt", "csv", "epub"]),
        (GrabbedLinkKind.Program, ["exe", "msi", "msix", "appx", "apk", "dmg", "pkg", "deb", "rpm", "appimage"]));

    /// <summary>
    /// Reads <paramref name="page"/> and, to <see cref="GrabberOptions.Depth"/>, the pages it links to. A start page
    /// that cannot be read throws <see cref="GrabberException"/>; a later one is listed in <see cref="GrabResult.Errors"/>.
    /// </summary>
    public static async Task<GrabResult> ScanAsync(HttpClient http, Uri page, GrabberOptions options,
        IReadOnlyList<Category> categories, IProgress<GrabberProgress>? progress, CancellationToken ct)
    {
        // seen keeps each file or page link once across all pages; the first page it was found on
        // becomes its FoundOn.
        var links = new List<GrabbedLink>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var errors = new List<string>();
        // Every page ever queued, the start page included, so a link back to it is not queued
        // again and its count bounds MaxPages.
        var queued = new HashSet<string>(StringComparer.Ordinal) { page.AbsoluteUri };
        var pages = new Queue<(Uri Url, int Depth)>([(page, 0)]);
        // Filter entries are normalised and compared ignoring case: [".MP4", " zip"] becomes {MP4,
        // zip} and matches "mp4".
        var types = new HashSet<string>(options.FileTypes.Select(t => t.Trim().TrimStart('.')), StringComparer.OrdinalIgnoreCase);
        string? title = null;
        var done = 0;

        while (pages.TryDequeue(out var next))
        {
            ct.ThrowIfCancellationRequested();
            // PagesTotal grows as pages are queued, so the reported total can rise during the
            // scan.
            progress?.Report(new GrabberProgress(done, queued.Count, links.Count, next.Url.AbsoluteUri));
            GrabResult found;
            try
            {
                // Links resolve against the address after redirects, not the one that was asked
                // for.
                var (html, finalUrl) = await FetchPageAsync(http, next.Url, ct).ConfigureAwait(false);
                found = ExtractLinks(html, finalUrl, categories, ct);
            }
            catch (Exception ex) when (done > 0 &&
                (ex is GrabberException || ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // Reached only for pages after the start page (done > 0): a start page failure
                // propagates. A TaskCanceledException while the token is not cancelled is an
                // HttpClient timeout and is listed like any other failure. A failed page still
                // counts as done.
                errors.Add(next.Url.AbsoluteUri + ": " + ex.Message);
                done++;
                continue;
            }
            // done is 0 only on the start page, because a failure there throws, so the title is
            // always the start page's.
            if (done == 0) title = found.Title;
            done++;

            foreach (var link in found.Links)
            {
                // queued.Add comes last so a page is recorded only when it passes every other
                // test. With Depth 1, the start page's page links are queued at depth 1, but
                // theirs are not (1 < 1 fails). MaxPages counts queued pages, so the start page
                // uses up one of them.
                if (link.Kind == GrabbedLinkKind.Page && next.Depth < options.Depth && queued.Count < options.MaxPages &&
                    (!options.SameSiteOnly || SameSite(page, link.Url)) && queued.Add(link.Url))
                    pages.Enqueue((new Uri(link.Url), next.Depth + 1));
                // Pages are kept whatever FileTypes says; an empty filter keeps every file.
                if (link.Kind != GrabbedLinkKind.Page && types.Count > 0 && !types.Contains(link.Extension)) continue;
                if (seen.Add(link.Url)) links.Add(link);
            }
        }
        // Every queued page has been counted as done here, so the last report shows done equal to
        // the total.
        progress?.Report(new GrabberProgress(done, queued.Count, links.Count, page.AbsoluteUri));

        // Probing waits until the whole walk is over and writes Size and ContentType into the
        // collected links themselves.
        if (options.ProbeSizes)
            await ProbeSizesAsync(http, links.Where(l => l.Kind != GrabbedLinkKind.Page), ct).ConfigureAwait(false);
        return new GrabResult { Links = links, PagesScanned = done, Title = title, Errors = errors };
    }

    /// <summary>Every link in <paramref name="html"/>, resolved against <paramref name="page"/> (or its &lt;base&gt;), once each, in page order.</summary>
    public static GrabResult ExtractLinks(string html, Uri page, IReadOnlyList<Category> categories, CancellationToken ct)
    {
        // Only the first <base> counts, and a relative one resolves against the page. When it
        // cannot be parsed, links resolve against the page itself.
        var baseUri = BaseRegex().Match(html) is { Success: true } b &&
            Uri.TryCreate(page, WebUtility.HtmlDecode(b.Groups["v"].Value).Trim(), out var declared)
                ? declared
                : page;
        var links = new List<GrabbedLink>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match tag in LinkRegex().Matches(html))
        {
            ct.ThrowIfCancellationRequested();
            // The text group matches only on the anchor branch. For a media or frame tag, the alt
            // or title attribute supplies the text. Inner tags become spaces before whitespace
            // collapses.
            var text = tag.Groups["text"].Success
                ? Collapse(TagRegex().Replace(tag.Groups["text"].Value, " "))
                : Collapse(AltRegex().Match(tag.Value).Groups["v"].Value);
            // Resolve has already stripped fragments, so "a.html#x" and "a.html#y" count as one
            // link. Classify gets the page rather than the base, so FoundOn is the page.
            if (Resolve(baseUri, tag.Groups["v"].Value) is { } url && seen.Add(url.AbsoluteUri))
                links.Add(Classify(url, page, text, categories));
        }
        // A title that collapses to nothing is reported as null.
        var title = TitleRegex().Match(html) is { Success: true } t ? Collapse(t.Groups["t"].Value) : null;
        return new GrabResult { Links = links, PagesScanned = 1, Title = string.IsNullOrEmpty(title) ? null : title };
    }

    /// <summary>Sorts links the browser extension already collected from <paramref name="start"/>.</summary>
    public static GrabResult ClassifyLinks(IReadOnlyList<string> links, Uri start, IReadOnlyList<Category> categories)
    {
        var result = new List<GrabbedLink>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in links)
        {
            if (Resolve(start, link) is { } url && seen.Add(url.AbsoluteUri))
                result.Add(Classify(url, start, "", categories));
        }
        // PagesScanned stays 0 and Title null, because no page was read.
        return new GrabResult { Links = result };
    }

    private static GrabbedLink Classify(Uri url, Uri page, string text, IReadOnlyList<Category> categories)
    {
        // AbsolutePath leaves out the query, so "/get.php?id=3" gives "get.php" and is sorted as a
        // page.
        var path = url.AbsolutePath;
        // "/files/My%20Song.MP3" gives the name "My Song.MP3" and the extension "mp3". A path
        // ending in "/" has no name, so it gets extension "" and is sorted as a page.
        var name = path.EndsWith('/') ? null : Uri.UnescapeDataString(path[(path.LastIndexOf('/') + 1)..]);
        var extension = string.IsNullOrEmpty(name) ? "" : Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        return new GrabbedLink
        {
            Url = url.AbsoluteUri,
            FileName = string.IsNullOrEmpty(name) ? null : name,
            Extension = extension,
            Kind = KindOf(extension, categories),
            FoundOn = page.AbsoluteUri,
            Text = text,
        };
    }

    private static GrabbedLinkKind KindOf(string extension, IReadOnlyList<Category> categories)
    {
        // An address with no extension, such as "/about", is taken as a page to follow.
        if (extension.Length == 0 || PageExtensions.Contains(extension)) return GrabbedLinkKind.Page;
        // HLS and other manifests win over categories, so a category that lists m3u8 cannot make
        // it a Video.
        if (KnownExtensions.TryGetValue(extension, out var stream) && stream is GrabbedLinkKind.M3u8 or GrabbedLinkKind.Stream)
            return stream;
        // Categories are tried in order. One whose key is not recognised is passed over, so with
        // "Custom" and then "Video" both listing mp4, mp4 is a Video.
        foreach (var category in categories)
        {
            if (!category.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) continue;
            GrabbedLinkKind? kind = category.Key.ToLowerInvariant() switch
            {
                "video" or "videos" => GrabbedLinkKind.Video,
                "music" or "audio" => GrabbedLinkKind.Audio,
                "compressed" or "archives" => GrabbedLinkKind.Archive,
                "documents" => GrabbedLinkKind.Document,
                "programs" => GrabbedLinkKind.Program,
                "images" or "pictures" => GrabbedLinkKind.Image,
                _ => null,
            };
            if (kind is { } k) return k;
        }
        // Falls back to the built-in table when no category decides, and to Other when the table
        // has no entry either.
        return KnownExtensions.GetValueOrDefault(extension, GrabbedLinkKind.Other);
    }

    /// <summary>An http(s) or ftp address without its fragment; <c>null</c> for in-page, script, mail and data links.</summary>
    private static Uri? Resolve(Uri baseUri, string raw)
    {
        // An absolute href ignores the base. mailto:, javascript: and data: addresses parse here
        // but fail the scheme test below.
        var href = WebUtility.HtmlDecode(raw).Trim();
        if (href.Length == 0 || href.StartsWith('#')) return null;
        if (!Uri.TryCreate(baseUri, href, out var url) || url.Scheme is not ("http" or "https" or "ftp")) return null;
        return url.Fragment.Length == 0 ? url : new UriBuilder(url) { Fragment = "" }.Uri;
    }

    private static bool SameSite(Uri start, string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && string.Equals(u.IdnHost, start.IdnHost, StringComparison.OrdinalIgnoreCase);

    private static async Task<(string Html, Uri FinalUrl)> FetchPageAsync(HttpClient http, Uri url, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // Reading only the headers first lets the status, type and length checks refuse a page
            // before its body is downloaded.
            response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // A timeout surfaces as TaskCanceledException and is not wrapped here; ScanAsync's
            // filter deals with it.
            throw new GrabberException($"The page could not be reached: {ex.Message}", ex);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new GrabberException($"The server answered HTTP {(int)response.StatusCode} ({response.ReasonPhrase ?? response.StatusCode.ToString()}).");
            var type = response.Content.Headers.ContentType?.MediaType;
            // A response with no Content-Type is read. Any type containing "html" (such as
            // application/xhtml+xml) or starting with text/ passes.
            if (type is not null && !type.Contains("html", StringComparison.OrdinalIgnoreCase) && !type.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                throw new GrabberException($"The address is not a web page: the server sent {type}.");
            // The byte limit is twice the character limit, 16 MiB. A response with no
            // Content-Length skips this check and is cut down after reading instead.
            if (response.Content.Headers.ContentLength > MaxPageChars * 2L)
                throw new GrabberException("The page is too large to scan.");
            string html;
            try
            {
                html = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                throw new GrabberException($"The page could not be read: {ex.Message}", ex);
            }
            // RequestMessage.RequestUri holds the address after redirects; the asked-for address
            // is used when it is missing.
            return (html.Length > MaxPageChars ? html[..MaxPageChars] : html, response.RequestMessage?.RequestUri ?? url);
        }
    }

    private static async Task ProbeSizesAsync(HttpClient http, IEnumerable<GrabbedLink> links, CancellationToken ct)
    {
        // Each link is handled by one task only, so its Size and ContentType are written by one
        // probe.
        await Parallel.ForEachAsync(links, new ParallelOptions { MaxDegreeOfParallelism = ProbeConcurrency, CancellationToken = ct },
            async (link, token) =>
            {
                try { await ProbeAsync(http, link, token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
                {
                    // A failed or timed-out probe is logged and leaves that link's size null; a
                    // real cancellation still ends the scan.
                    Log.Debug($"Size probe of {link.Url} failed: {ex.Message}");
                }
            }).ConfigureAwait(false);
    }

    /// <summary>HEAD first; a server that refuses HEAD is asked for the first byte, whose Content-Range holds the size.</summary>
    private static async Task ProbeAsync(HttpClient http, GrabbedLink link, CancellationToken ct)
    {
        using (var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, link.Url), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (head.IsSuccessStatusCode)
            {
                // A HEAD reply with no Content-Length falls through to the ranged GET, keeping the
                // type HEAD gave.
                link.Size = head.Content.Headers.ContentLength;
                link.ContentType = head.Content.Headers.ContentType?.MediaType;
                if (link.Size is not null) return;
            }
        }
        // Asks for byte 0 only.
        var request = new HttpRequestMessage(HttpMethod.Get, link.Url) { Headers = { Range = new RangeHeaderValue(0, 0) } };
        using var get = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A refused GET leaves whatever HEAD already set.
        if (!get.IsSuccessStatusCode) return;
        link.ContentType ??= get.Content.Headers.ContentType?.MediaType;
        // A 206 reply carries the full size after the slash of "bytes 0-0/1048576". A 200 reply
        // ignored the range, so its Content-Length is the whole file; the body is not read before
        // disposal.
        link.Size = get.StatusCode == HttpStatusCode.PartialContent
            ? get.Content.Headers.ContentRange?.Length
            : get.Content.Headers.ContentLength;
    }

    /// <summary>
    /// Entities are decoded before whitespace runs are collapsed, so &amp;nbsp; collapses too.
    /// </summary>
    private static string Collapse(string text) => WhitespaceRegex().Replace(WebUtility.HtmlDecode(text), " ").Trim();

    /// <summary>
    /// ToDictionary throws on an extension listed under two kinds, so each extension may appear in
    /// one row only.
    /// </summary>
    private static Dictionary<string, GrabbedLinkKind> Table(params (GrabbedLinkKind Kind, string[] Extensions)[] rows) =>
        rows.SelectMany(r => r.Extensions.Select(e => (e, r.Kind))).ToDictionary(p => p.e, p => p.Kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>An anchor with its text, or (an anchor left open,) a media or frame tag with its source.</summary>
    [GeneratedRegex("""<a\b[^>]*?\bhref\s*=\s*(?:"(?<v>[^"]*)"|'(?<v>[^']*)'|(?<v>[^\s>]+))[^>]*>(?<text>(?:(?!<a\b).)*?)</a\s*>|<(?:a|area|img|video|audio|source|embed|track|iframe)\b[^>]*?\b(?:src|href)\s*=\s*(?:"(?<v>[^"]*)"|'(?<v>[^']*)'|(?<v>[^\s>]+))[^>]*>""",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex LinkRegex();

    /// <summary>
    /// Only the first match is used by ExtractLinks.
    /// </summary>
    [GeneratedRegex("""<base\b[^>]*?\bhref\s*=\s*(?:"(?<v>[^"]*)"|'(?<v>[^']*)'|(?<v>[^\s>]+))""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BaseRegex();

    /// <summary>
    /// Run over the whole media tag to find the text that the anchor branch would otherwise take
    /// from the tag's content.
    /// </summary>
    [GeneratedRegex("""\b(?:alt|title)\s*=\s*(?:"(?<v>[^"]*)"|'(?<v>[^']*)')""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AltRegex();

    /// <summary>
    /// The lazy match takes the first &lt;title&gt; only.
    /// </summary>
    [GeneratedRegex("<title[^>]*>(?<t>.*?)</title", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex TitleRegex();

    /// <summary>
    /// Strips tags nested in anchor text, such as &lt;b&gt; or &lt;img&gt;.
    /// </summary>
    [GeneratedRegex("<[^>]*>")]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
