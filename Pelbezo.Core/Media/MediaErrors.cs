using System.Text.RegularExpressions;
using Pelbezo.Core.Engine;

namespace Pelbezo.Core.Media;

/// <summary>
/// A media failure as the app reasons about it: the typed reason the picker and the download list
/// explain, the message, and the raw yt-dlp text kept for the foldable detail.
/// </summary>
public sealed record MediaError(MediaErrorReason Reason, string Message, string? Detail)
{
    /// <summary>
    /// The exception media calls throw: a <see cref="DownloadException"/> (every caller already handles
    /// those) that carries the reason and the detail for <see cref="MediaErrors.ReasonOf"/> and
    /// <see cref="MediaErrors.DetailOf"/>.
    /// </summary>
    public Exception ToException()
    {
        var kind = Reason switch
        {
            MediaErrorReason.Network => DownloadErrorKind.Network,
            MediaErrorReason.Timeout => DownloadErrorKind.Timeout,
            MediaErrorReason.Forbidden => DownloadErrorKind.Forbidden,
            MediaErrorReason.ComponentsMissing => DownloadErrorKind.ComponentMissing,
            _ => DownloadErrorKind.MediaSourceError,
        };
        var ex = new DownloadException(kind, Message, null);
        ex.Data[MediaErrors.ReasonKey] = Reason;
        if (Detail is not null) ex.Data[MediaErrors.DetailKey] = Detail;
        return ex;
    }
}

/// <summary>
/// Turns yt-dlp's error text ("ERROR: [site] id: message") into a <see cref="MediaErrorReason"/>. The
/// order of the rules matters: a specific cause named inside a general one ("Video unavailable: … in your
/// country") must win over the general one.
/// </summary>
public static partial class MediaErrors
{
    internal const string ReasonKey = "Pelbezo.MediaErrorReason";
    internal const string DetailKey = "Pelbezo.MediaErrorDetail";

    private static readonly (MediaErrorReason Reason, string[] Phrases)[] Rules =
    [
        (MediaErrorReason.BotChecked, ["not a bot", "confirm you're not a bot", "bot detection"]),
        (MediaErrorReason.AgeRestricted, ["confirm your age", "age-restricted", "age restricted", "inappropriate for some users"]),
        (MediaErrorReason.MembersOnly, ["members-only", "members only", "join this channel"]),
        (MediaErrorReason.PremiumOnly, ["premium members", "youtube premium", "requires payment", "purchase"]),
        (MediaErrorReason.PrivateContent, ["private video", "this video is private", "is private", "private account"]),
        (MediaErrorReason.IpBlocked, ["ip address is blocked", "your ip", "ip is blocked"]),
        (MediaErrorReason.RateLimited, ["http error 429", "too many requests", "rate-limit", "rate limit"]),
        (MediaErrorReason.ProtectedDrm, ["drm protected", "drm-protected", "uses drm", "is drm"]),
        (MediaErrorReason.GeoBlocked, ["in your country", "geo restrict", "geo-restrict", "not available from your location", "from your location"]),
        (MediaErrorReason.LiveStream, ["premieres in", "live event will begin", "this live event", "is not live yet", "is upcoming", "live stream recording is not available"]),
        (MediaErrorReason.NeedsSignIn, ["authentication is required", "sign in", "log in", "login required", "--cookies", "requires login", "need to log in", "http error 401"]),
        (MediaErrorReason.Unsupported, ["unsupported url"]),
        (MediaErrorReason.NoMedia, ["no video could be found", "no media found", "no video formats found", "no video in", "there's no video"]),
        (MediaErrorReason.NoFormats, ["requested format is not available", "no formats found"]),
        (MediaErrorReason.Forbidden, ["http error 403", "forbidden"]),
        (MediaErrorReason.Unavailable, ["video unavailable", "is unavailable", "not available", "has been removed", "no longer available", "been terminated", "http error 404", "does not exist"]),
        (MediaErrorReason.Timeout, ["timed out", "timeout"]),
        (MediaErrorReason.Network, ["unable to download webpage", "urlopen error", "getaddrinfo", "connection refused", "connection reset", "name or service not known", "network is unreachable", "temporary failure in name resolution", "unable to connect"]),
        (MediaErrorReason.ExtractorFailed, ["failed to extract", "unable to extract", "failed to parse"]),
    ];

    /// <summary>
    /// Classifies one line (or block) of yt-dlp's error output. The message is the text after
    /// "ERROR: [site] id:", the detail the whole text.
    /// </summary>
    public static MediaError FromYtDlp(string stderrLine)
    {
        var text = (stderrLine ?? "").Trim();
        var lower = text.Replace('\u2019', '\'').ToLowerInvariant();
        var reason = MediaErrorReason.Generic;
        foreach (var (candidate, phrases) in Rules)
        {
            if (phrases.Any(p => lower.Contains(p, StringComparison.Ordinal)))
            {
                reason = candidate;
                break;
            }
        }
        var match = ErrorLine().Match(text);
        var message = match.Success ? match.Groups["msg"].Value.Trim() : text;
        if (message.Length == 0) message = "yt-dlp failed";
        return new MediaError(reason, message, text.Length == 0 ? null : text);
    }

    /// <summary>The reason an exception carries, searching its inner exceptions; Unknown when none does.</summary>
    public static MediaErrorReason ReasonOf(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e.Data[ReasonKey] is MediaErrorReason reason) return reason;
        }
        return MediaErrorReason.Unknown;
    }

    /// <summary>yt-dlp's own text behind a media failure, or null when the exception did not come from it.</summary>
    public static string? DetailOf(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e.Data[DetailKey] is string detail) return detail;
        }
        return null;
    }

    /// <summary>
    /// Cuts every web address down to its scheme and host, so a detail shown or logged never carries a
    /// signed link, a token or the user's query.
    /// </summary>
    public static string RedactUrls(string text) =>
        string.IsNullOrEmpty(text) ? text ?? "" : UrlPattern().Replace(text, m => m.Groups["origin"].Value + "/…");

    [GeneratedRegex(@"^(?:ERROR:\s*)?(?:\[[^\]]+\]\s*)?(?:[^\s:]+:\s+)?(?<msg>.*)$", RegexOptions.Singleline)]
    private static partial Regex ErrorLine();

    [GeneratedRegex(@"(?<origin>https?://[^/\s""'<>]+)(?:/[^\s""'<>]*)?", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();
}
