using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Media;

/// <summary>
/// What a media address is, read from the address alone (no network): a playlist, a single YouTube video,
/// or a stream manifest that only the stream list can download.
/// </summary>
public static partial class MediaUrlClassifier
{
    /// <summary>Whether the address lists several videos: a YouTube <c>list=</c>, or a site's playlist, set or album path.</summary>
    public static bool IsPlaylistUrl(string url)
    {
        if (!TryParse(url, out var uri)) return false;
        if (IsYouTube(uri.Host) && QueryValue(uri, "list") is { Length: > 0 }) return true;
        var path = uri.AbsolutePath.ToLowerInvariant();
        return path.StartsWith("/playlist", StringComparison.Ordinal)
            || path.Contains("/playlist/", StringComparison.Ordinal)
            || path.Contains("/playlists/", StringComparison.Ordinal)
            || path.Contains("/sets/", StringComparison.Ordinal)
            || path.Contains("/album/", StringComparison.Ordinal);
    }

    /// <summary>The 11-character video id a YouTube address names (watch, youtu.be, shorts, embed, live), or null.</summary>
    public static string? GetYouTubeVideoId(string url)
    {
        if (!TryParse(url, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        string? id = null;
        if (host is "youtu.be" or "www.youtu.be")
            id = uri.AbsolutePath.Trim('/').Split('/')[0];
        else if (IsYouTube(host))
        {
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            id = parts[0] == "watch" ? QueryValue(uri, "v")
                : parts.Length >= 2 && parts[0] is "shorts" or "embed" or "live" or "v" ? parts[1]
                : null;
        }
        return id is not null && VideoId().IsMatch(id) ? id : null;
    }

    /// <summary>Whether the address is an HLS (.m3u8) or DASH (.mpd) manifest rather than a page.</summary>
    public static bool IsStreamManifestUrl(string url)
    {
        if (!TryParse(url, out var uri)) return false;
        var path = uri.AbsolutePath;
        return path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool TryParse(string? url, [NotNullWhen(true)] out Uri? uri) => WebAddresses.TryParseHttp(url?.Trim(), out uri);

    internal static bool IsYouTube(string host)
    {
        host = host.ToLowerInvariant();
        return host is "youtube.com" or "youtu.be" or "youtube-nocookie.com"
            || host.EndsWith(".youtube.com", StringComparison.Ordinal) || host.EndsWith(".youtube-nocookie.com", StringComparison.Ordinal);
    }

    private static string? QueryValue(Uri uri, string name)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            if (key == name) return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{11}$")]
    private static partial Regex VideoId();
}
