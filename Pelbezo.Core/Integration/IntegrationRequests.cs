/*
 * Turns the JSON the extension or a second run sends into typed requests, links and media
 * descriptions. Each public reader pulls fields through the small Str, Int, Number, Bool and Items
 * helpers, which return null or nothing for any value of the wrong JSON kind, so a malformed field
 * and a missing one look the same. Addresses pass through WebUrl or HttpUrl, which keep the parsed
 * absolute form, and a reader reports failure through an error code in its out parameter. No state
 * is shared: every member is static and works only on its arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// Reads what the extension (or a second PELBEZO run) sends. The payload comes from outside, so every
/// malformed shape is treated as a miss: a field of the wrong type is absent, an address that is not http(s)
/// or ftp is refused with <c>bad_url</c>, and counts and lengths are bounded.
/// </summary>
public static class IntegrationRequests
{
    /// <summary>
    /// These limits are upper bounds for counts and string lengths; a string longer than its limit
    /// is dropped whole by Str, not cut short.
    /// </summary>
    private const int MaxArgs = 256;
    private const int MaxLinks = 100_000;
    private const int MaxUrlLength = 32 * 1024;
    private const int MaxTextLength = 2048;
    private const int MaxCookieLength = 64 * 1024;
    private const int MaxHeaders = 64;

    /// <summary>A forwarded command line: <c>data.args</c>, strings only.</summary>
    public static IReadOnlyList<string> GetArgs(JsonObject? data) =>
        Items(data?["args"]).Select(n => Str(n, MaxUrlLength)).OfType<string>().Take(MaxArgs).ToList();

    /// <summary>
    /// A page's links sent in one message: <c>data.links</c>, each an address or <c>{url, referrer, cookies, userAgent}</c>;
    /// what a link leaves out it takes from <c>data</c> (the page's own address as the referrer).
    /// </summary>
    public static IReadOnlyList<BatchLink> GetBatch(JsonObject? data, out string? error)
    {
        error = null;
        // The batch-wide referrer falls back to the page's own address when "referrer" is missing
        // or not a usable web address.
        var referrer = WebUrl(Str(data, "referrer")) ?? WebUrl(Str(data, "pageUrl"));
        var cookies = Str(data, "cookies", MaxCookieLength);
        var userAgent = Str(data, "userAgent");
        var links = new List<BatchLink>();
        // Links are deduplicated on their normalized address; a repeat is skipped without counting
        // as refused.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var refused = 0;
        // Take runs before any filtering, so the cap bounds the entries examined, not the links
        // kept.
        foreach (var item in Items(data?["links"]).Take(MaxLinks))
        {
            var obj = item as JsonObject;
            // An entry may be a bare address string or an object with a "url" field; an object
            // without a usable url counts as refused.
            var url = WebUrl(obj is null ? Str(item, MaxUrlLength) : Str(obj, "url", MaxUrlLength));
            if (url is null) { refused++; continue; }
            if (!seen.Add(url)) continue;
            links.Add(new BatchLink
            {
                Url = url,
                Referrer = WebUrl(Str(obj, "referrer")) ?? referrer,
                Cookies = Str(obj, "cookies", MaxCookieLength) ?? cookies,
                UserAgent = Str(obj, "userAgent") ?? userAgent,
            });
        }
        if (links.Count == 0) error = refused > 0 ? "bad_url" : "no_links";
        return links;
    }

    /// <summary>One slice of a <c>grabLinks</c> transfer. A message that says nothing of chunks is a whole page in one.</summary>
    public static GrabLinksChunk GetGrabLinks(JsonObject? data) => new()
    {
        PageUrl = WebUrl(Str(data, "pageUrl")),
        PageTitle = Str(data, "pageTitle", MaxTextLength),
        Chunk = Int(data?["chunk"]) is { } chunk && chunk >= 0 ? (int)Math.Min(chunk, int.MaxValue) : 0,
        Last = Bool(data?["last"]) ?? true,
        Links = [.. Items(data?["links"]).Take(MaxLinks).Select(item => item is JsonObject o
                ? (Url: WebUrl(Str(o, "url", MaxUrlLength)), Text: Str(o, "text", MaxTextLength))
                : (Url: WebUrl(Str(item, MaxUrlLength)), Text: null))
            .Where(l => l.Url is not null)
            .Select(l => new BrowserLink { Url = l.Url!, Text = l.Text ?? "" })],
    };

    /// <summary>A caught download: <c>{url, referrer, fileName, cookies, userAgent, headers, contentType, size, pageTitle, silent}</c>.</summary>
    public static bool TryGetDownload(JsonObject? data, out BrowserDownload download, out string? error)
    {
        // On failure download stays null, so callers must check the return value before using it.
        download = null!;
        var url = WebUrl(Str(data, "url", MaxUrlLength));
        if (url is null)
        {
            error = "bad_url";
            return false;
        }
        error = null;
        download = new BrowserDownload
        {
            Request = new NewDownloadRequest
            {
                Url = url,
                Kind = DownloadKind.File,
                Referrer = WebUrl(Str(data, "referrer", MaxUrlLength)),
                FileName = Str(data, "fileName", 255),
                Cookies = Str(data, "cookies", MaxCookieLength),
                UserAgent = Str(data, "userAgent"),
                Headers = Headers(data?["headers"]),
                ContentType = Str(data, "contentType"),
                KnownSize = Int(data?["size"]) is > 0 and var size ? size : null,
                Source = "browser",
            },
            PageTitle = Str(data, "pageTitle", MaxTextLength),
            Silent = Bool(data?["silent"]) ?? false,
        };
        return true;
    }

    /// <summary>A media page: <c>{pageUrl, title, referrer, userAgent, cookies[], streams[], audioOnly, quality, …, final}</c>.</summary>
    public static bool TryGetMedia(JsonObject? data, out BrowserMedia media, out string? error)
    {
        media = null!;
        // The page address is taken from "pageUrl" first, then "url", and only http or https
        // passes, so an ftp page gives "bad_url".
        var page = HttpUrl(Str(data, "pageUrl", MaxUrlLength)) ?? HttpUrl(Str(data, "url", MaxUrlLength));
        if (page is null)
        {
            error = "bad_url";
            return false;
        }
        error = null;
        media = new BrowserMedia
        {
            PageUrl = page,
            Title = Str(data, "title", MaxTextLength),
            Referrer = WebUrl(Str(data, "referrer", MaxUrlLength)),
            UserAgent = Str(data, "userAgent"),
            Cookies = [.. Items(data?["cookies"]).Select(Cookie).OfType<NetscapeCookie>().Take(1000)],
            Streams = [.. Items(data?["streams"]).Select(Stream).OfType<SniffedStream>().Take(1000)],
            AudioOnly = Bool(data?["audioOnly"]) ?? false,
            Quality = Str(data, "quality"),
            QualityLabel = Str(data, "qualityLabel"),
            VideoFormatId = Str(data, "videoFormatId"),
            AudioFormatId = Str(data, "audioFormatId"),
            Container = Str(data, "container"),
            Headers = Headers(data?["headers"]),
            IsFinalChoice = Bool(data?["final"]) ?? Bool(data?["isFinalChoice"]) ?? false,
        };
        return true;
    }

    /// <summary>The media download a page's final choice stands for, with the page's cookies in <paramref name="cookieFile"/>.</summary>
    public static NewDownloadRequest ToDownloadRequest(BrowserMedia media, string? cookieFile)
    {
        // An audio-only choice discards any video format id, so with video "137" and audio "140"
        // the selector becomes just "140".
        var video = media.AudioOnly ? null : media.VideoFormatId;
        return new NewDownloadRequest
        {
            Url = media.PageUrl,
            Kind = DownloadKind.Media,
            Referrer = media.Referrer,
            UserAgent = media.UserAgent,
            Headers = media.Headers is null ? null : new Dictionary<string, string>(media.Headers, StringComparer.OrdinalIgnoreCase),
            Description = media.Title,
            Source = "browser",
            Media = new MediaRequest
            {
                PageUrl = media.PageUrl,
                Title = media.Title,
                AudioOnly = media.AudioOnly,
                VideoFormatId = video,
                AudioFormatId = media.AudioFormatId,
                // The formats the page chose, joined the way yt-dlp merges a video and an audio track.
                FormatSelector = (video, media.AudioFormatId) switch
                {
                    ({ } v, { } a) => v + "+" + a,
                    ({ } v, null) => v,
                    (null, { } a) => a,
                    _ => null,
                },
                QualityLabel = media.QualityLabel,
                PreferredQuality = media.Quality,
                Container = media.Container,
                CookiesFile = cookieFile,
                SniffedStreams = media.Streams.Count > 0 ? [.. media.Streams] : null,
            },
        };
    }

    private static NetscapeCookie? Cookie(JsonNode? node)
    {
        // A cookie needs both a name and a domain; without either it becomes null and OfType drops
        // it from the list.
        if (node is not JsonObject o || Str(o, "name", 4096) is not { } name || Str(o, "domain") is not { } domain) return null;
        // The value is not trimmed so its exact characters survive, and a missing value becomes
        // "". Expiry takes an integer "expires" first, then "expirationDate" with any fraction cut
        // off (12.7 gives 12), and finally 0.
        return new NetscapeCookie
        {
            Domain = domain,
            Name = name,
            Value = Str(o, "value", MaxCookieLength, trim: false) ?? "",
            Path = Str(o, "path") ?? "/",
            Secure = Bool(o["secure"]) ?? false,
            HttpOnly = Bool(o["httpOnly"]) ?? false,
            Expires = Int(o["expires"]) ?? (long?)Number(o["expirationDate"]) ?? 0,
        };
    }

    private static SniffedStream? Stream(JsonNode? node)
    {
        // A stream without a usable web address is dropped from the list.
        if (node is not JsonObject o || WebUrl(Str(o, "url", MaxUrlLength)) is not { } url) return null;
        // Kind survives only as one of the three known values, and size only when it is positive.
        return new SniffedStream
        {
            Url = url,
            Kind = Str(o, "kind") is { } kind && kind is "hls" or "dash" or "file" ? kind : null,
            Mime = Str(o, "mime"),
            Size = Int(o["size"]) is > 0 and var size ? size : null,
        };
    }

    private static Dictionary<string, string>? Headers(JsonNode? node)
    {
        // Anything other than a JSON object means no headers at all.
        if (node is not JsonObject o) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The cap counts every entry examined, so rejected headers still use it up. Names that
        // differ only in case collapse into one entry, and the later value wins.
        foreach (var (name, value) in o.Take(MaxHeaders))
        {
            // A header name is a token; a value may not break the request it goes into.
            if (name.Length is 0 or > 256 || name.Any(c => c <= ' ' || c >= 127 || c == ':')) continue;
            if (Str(value, MaxCookieLength) is { } text && !text.Contains('\r') && !text.Contains('\n')) headers[name] = text;
        }
        // An empty result becomes null, so callers see no headers rather than an empty set.
        return headers.Count > 0 ? headers : null;
    }

    /// <summary>
    /// Anything other than an array reads as no items.
    /// </summary>
    private static IEnumerable<JsonNode?> Items(JsonNode? node) => node as JsonArray ?? [];

    private static string? Str(JsonObject? o, string name, int max = MaxTextLength, bool trim = true) =>
        o is null ? null : Str(o[name], max, trim);

    /// <summary>
    /// Only JSON strings count; a number is not converted. After trimming, an empty string gives
    /// null, and so does one over max: "  " and a 300-character fileName against 255 both give
    /// null.
    /// </summary>
    private static string? Str(JsonNode? node, int max, bool trim = true)
    {
        if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.String) return null;
        var s = v.GetValue<string>();
        if (trim) s = s.Trim();
        return s.Length is > 0 and var n && n <= max ? s : null;
    }

    /// <summary>
    /// Reading as long fails for fractional or out-of-range numbers, which then give null.
    /// </summary>
    private static long? Int(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out long n) ? n : null;

    private static double? Number(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out double n) ? n : null;

    /// <summary>
    /// Only real JSON booleans count; the string "true" gives null.
    /// </summary>
    private static bool? Bool(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;

    /// <summary>
    /// The parsed absolute form is what GetBatch deduplicates on, so two spellings that parse to
    /// the same address count as one.
    /// </summary>
    private static string? WebUrl(string? url) =>
        WebAddresses.TryParse(url, out var uri) ? uri.AbsoluteUri : null;

    /// <summary>A media page: http or https only.</summary>
    private static string? HttpUrl(string? url) =>
        WebAddresses.TryParseHttp(url, out var uri) ? uri.AbsoluteUri : null;
}
