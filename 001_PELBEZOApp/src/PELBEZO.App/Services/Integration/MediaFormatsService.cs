using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Serves the browser extension's ask for the page's video qualities,
/// built from the same options the app's own dialog uses. Bounded (≤16 video
/// options, ≤4 audio options, ≤512 KB), cached for five minutes and
/// deduplicated per URL, because the extension may ask more than once and
/// every extraction is slow.
///
/// When the user is signed in and browser cookies are enabled, the profile
/// cookies apply to the extraction.
/// </summary>
internal sealed class MediaFormatsService
{
    public const int MaxVideoOptions = 16;
    public const int MaxAudioOptions = 4;
    public const int MaxAnswerBytes = 512 * 1024;

    /// <summary>How long a URL's options are served from cache.</summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Past this an extraction is abandoned and answered as timed out.</summary>
    public static readonly TimeSpan ExtractTimeout = TimeSpan.FromSeconds(55);

    private const int MaxCacheEntries = 64;

    private readonly IMediaService _media;
    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    private readonly TimeProvider _time;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTimeOffset At, JsonObject Options)> _cache =
        new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<JsonObject>>> _inflight =
        new(StringComparer.Ordinal);

    public MediaFormatsService(IMediaService media, AppPaths paths, SettingsService settings, TimeProvider? time = null)
    {
        _media = media;
        _paths = paths;
        _settings = settings;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The popup's dialog, already compacted to the wire shape:
    /// <c>{title, duration, thumbnail, options}</c>. Throws
    /// <see cref="Pelbezo.Core.Engine.DownloadException"/> (its <see cref="MediaErrorReason"/>
    /// decides the error code) or a timeout; both are translated by <see cref="ErrorCode"/>.</summary>
    public async Task<JsonObject> GetAsync(string pageUrl, IReadOnlyList<NetscapeCookie> cookies, CancellationToken ct)
    {
        string url = pageUrl.Trim();
        bool signedIn = cookies.Count > 0 && _settings.Current.Media.UseBrowserCookies;
        string key = CacheKey(url, signedIn);

        DateTimeOffset now = _time.GetUtcNow();
        if (_cache.TryGetValue(key, out var hit) && now - hit.At < CacheLifetime)
        {
            return (JsonObject)hit.Options.DeepClone();
        }

        var flight = _inflight.GetOrAdd(key, _ =>
            new Lazy<Task<JsonObject>>(() => ExtractAsync(key, url, signedIn ? cookies : Array.Empty<NetscapeCookie>())));
        var compact = await flight.Value.WaitAsync(ct).ConfigureAwait(false);
        return (JsonObject)compact.DeepClone();
    }

    internal static string CacheKey(string url, bool signedIn)
        => (signedIn ? "signed-in|" : "guest|") + url;

    private async Task<JsonObject> ExtractAsync(string key, string pageUrl, IReadOnlyList<NetscapeCookie> cookies)
    {
        string? cookiesFile = null;
        try
        {
            if (cookies.Count > 0)
            {
                // The profile login for this one extraction.
                cookiesFile = NetscapeCookieWriter.Write(_paths.CookiesDir, cookies, "formats");
            }

            using var timeout = new CancellationTokenSource(ExtractTimeout);
            var info = await _media.ExtractAsync(pageUrl, new MediaExtractOptions
            {
                CookiesFile = cookiesFile,
                // The link the user is looking at, never its surrounding playlist.
                NoPlaylist = true,
            }, timeout.Token).ConfigureAwait(false);
            var compact = Compact(info, _media.BuildQualityOptions(info));
            Remember(key, compact);
            return compact;
        }
        finally
        {
            NetscapeCookieWriter.TryDelete(cookiesFile);
            _inflight.TryRemove(key, out _);
        }
    }

    private void Remember(string key, JsonObject answer)
    {
        DateTimeOffset now = _time.GetUtcNow();
        foreach (string stale in _cache.Where(e => now - e.Value.At >= CacheLifetime).Select(e => e.Key).ToList())
        {
            _cache.TryRemove(stale, out _);
        }
        if (_cache.Count >= MaxCacheEntries)
        {
            // At the cap the oldest entries go; a lost entry costs one extraction.
            foreach (string old in _cache.OrderBy(e => e.Value.At).Take(_cache.Count - MaxCacheEntries + 1).Select(e => e.Key).ToList())
            {
                _cache.TryRemove(old, out _);
            }
        }
        _cache[key] = (now, answer);
    }

    /// <summary>The wire shape sent to the extension: up to
    /// <see cref="MaxVideoOptions"/> non-audio options followed by up to
    /// <see cref="MaxAudioOptions"/> audio options.</summary>
    internal static JsonObject Compact(MediaInfo info, IReadOnlyList<Core.Media.QualityOption> options, int maxBytes = MaxAnswerBytes)
    {
        var pool = options.Where(o => o.Kind != "audio").Take(MaxVideoOptions)
            .Concat(options.Where(o => o.Kind == "audio").Take(MaxAudioOptions))
            .ToList();

        // The answer is bounded: past the cap, shed from the end until it fits.
        while (true)
        {
            var list = new JsonArray();
            foreach (var o in pool) list.Add((JsonNode)OptionNode(o));
            var answer = new JsonObject
            {
                ["title"] = Truncate(info.Title, 300),
                ["duration"] = info.Duration is { } d && double.IsFinite(d) ? Math.Round(d, 1) : null,
                ["thumbnail"] = IsWebUrl(info.ThumbnailUrl) && info.ThumbnailUrl!.Length <= 2048 ? info.ThumbnailUrl : null,
                ["options"] = list,
            };
            if (pool.Count == 0 || Encoding.UTF8.GetByteCount(answer.ToJsonString()) <= maxBytes)
            {
                return answer;
            }
            pool.RemoveAt(pool.Count - 1);
        }
    }

    private static JsonObject OptionNode(Core.Media.QualityOption o) => new()
    {
        ["kind"] = o.Kind,
        ["label"] = Truncate(o.Label, 80),
        ["detail"] = Truncate(o.Detail, 160),
        ["videoFormatId"] = Truncate(o.VideoFormatId, 120),
        ["audioFormatId"] = Truncate(o.AudioFormatId, 120),
        ["height"] = o.Height,
        ["fps"] = double.IsFinite(o.Fps) ? o.Fps : 0,
        ["estimatedSize"] = o.EstimatedSize,
        ["container"] = o.Container,
        ["isHdr"] = o.IsHdr,
    };

    private static string? Truncate(string? s, int max) => s is null || s.Length <= max ? s : s[..max];

    private static bool IsWebUrl(string? url) => url is not null
        && Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https");

    /// <summary>The extension's wire error codes: the typed reason
    /// decides, never a string the extension would show raw.</summary>
    internal static string ErrorCode(Exception ex)
        => ex is OperationCanceledException or TimeoutException ? "media_timeout"
         : ex is Pelbezo.Core.Engine.DownloadException
            ? "media_" + SnakeCase(MediaErrors.ReasonOf(ex).ToString())
         : "media_failed";

    private static string SnakeCase(string name)
    {
        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    /// <summary>The serialized size of <paramref name="node"/> — what the
    /// 512 KB transport cap is checked against.</summary>
    internal static int ByteSize(JsonNode node) => Encoding.UTF8.GetByteCount(node.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
}
