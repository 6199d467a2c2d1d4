using System;
using System.Text.RegularExpressions;
using StatusVis = Pelbezo.App.Controls.ProgressVisualState;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// Display text for download items in the shell. Technical engine details are translated here rather than
/// shown exactly as produced by core services.
/// </summary>
public static partial class DownloadTexts
{
    /// <summary>Maps a download state to the visual state of its progress bar.</summary>
    public static StatusVis ProgressStateOf(DownloadStatus status) => status switch
    {
        DownloadStatus.Downloading => StatusVis.Downloading,
        DownloadStatus.Paused => StatusVis.Paused,
        DownloadStatus.Error => StatusVis.Error,
        DownloadStatus.Completed => StatusVis.Completed,
        DownloadStatus.Processing => StatusVis.Processing,
        DownloadStatus.Connecting => StatusVis.Connecting,
        _ => StatusVis.Queued, // NotStarted, Queued
    };

    /// <summary>A task in progress - greyed out in the list, can be paused or stopped.</summary>
    public static bool IsLive(DownloadStatus status) =>
        status is DownloadStatus.Connecting or DownloadStatus.Downloading or DownloadStatus.Processing;

    /// <summary>
    /// What the download is doing <b>right now</b> as a single word - which also fits the narrow status
    /// column. The detail (the URL, "merging and downloading") lives in the label below the row.
    /// </summary>
    public static string StatusText(DownloadItem item, double progress, long downloaded) => item.Status switch
    {
        // While the total length is unknown a percentage would be wrong - only the bytes are known - so the
        // size downloaded is shown instead.
        DownloadStatus.Downloading => item.TotalBytes > 0
            ? Loc.Percent(progress)
            : Format.Bytes(Math.Max(0L, downloaded)),
        DownloadStatus.Completed => Loc.Get("S.Status.Complete"),
        DownloadStatus.Paused => progress > 0
            ? Loc.Format("S.Shell.Status.PercentPaused", Format.Percent(progress))
            : Loc.Get("S.Status.Paused"),
        DownloadStatus.Error => Loc.Get("S.Status.Error"),
        DownloadStatus.Queued => Loc.Get("S.Status.Queued"),
        DownloadStatus.Connecting => Loc.Get("S.Status.Connecting"),
        DownloadStatus.Processing => item.ProcessingProgress >= 0
            ? Loc.Format(
                IsConverting(item)
                    ? "S.Shell.Status.PercentConverting"
                    : "S.Shell.Status.PercentMerging",
                Format.Percent(Math.Clamp(item.ProcessingProgress, 0, 1)))
            : Loc.Get(ProcessingStatusKey(item)),
        _ => progress > 0
            ? Loc.Format("S.Shell.Status.PercentPaused", Format.Percent(progress))
            : Loc.Get("S.Status.NotStarted"),
    };

    /// <summary>Name-resource key for the short "what is it doing" word of a task that is post-processing.</summary>
    public static string ProcessingStatusKey(DownloadItem item) => IsConverting(item) ? "S.Status.Converting" : "S.Status.Merging";

    /// <summary>A download processed into something other than its own lossless stream is a conversion.</summary>
    private static bool IsConverting(DownloadItem item) =>
        item.Media is { AudioOnly: true } media && !string.Equals(media.AudioFormat, "original", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A short, human description of the error recorded on the task, or <c>null</c> when nothing went
    /// wrong. Media failures (links nobody can use) are reported in their own words; everything else
    /// names its cause instead of dumping the raw technical exception.
    /// </summary>
    public static string? ErrorText(DownloadItem item)
    {
        if (item.Status != DownloadStatus.Error)
        {
            return null;
        }

        var reason = item.ErrorReason switch
        {
            MediaErrorReason.Drm => Loc.Get("S.Error.Drm"),
            MediaErrorReason.LoginRequired or MediaErrorReason.Private
                or MediaErrorReason.AccountTerminated or MediaErrorReason.SubscriberOnly
                or MediaErrorReason.PaymentRequired or MediaErrorReason.AgeRestricted => Loc.Get("S.Error.LoginRequired"),
            MediaErrorReason.GeoRestricted => Loc.Get("S.Shell.Error.GeoRestricted"),
            MediaErrorReason.RateLimited => Loc.Get("S.Shell.Error.RateLimited"),
            MediaErrorReason.Removed => Loc.Get("S.Shell.Error.Unavailable"),
            MediaErrorReason.NoDownloadableStreams or MediaErrorReason.UnsupportedSite
                => Loc.Get("S.Shell.Error.NoMedia"),
            _ => null,
        };

        if (reason is not null)
        {
            return reason;
        }

        string message = item.ErrorKind switch
        {
            DownloadErrorKind.Network => Loc.Get("S.Error.Network"),
            DownloadErrorKind.Timeout => Loc.Get("S.Error.Timeout"),
            DownloadErrorKind.Http => HttpStatusOf(item.ErrorMessage) is int status
                ? Loc.Format("S.Error.Http", status)
                : Loc.Get("S.Shell.Error.HttpGeneric"),
            DownloadErrorKind.ServerMissing => Loc.Get("S.Error.NotFound"),
            DownloadErrorKind.Forbidden => Loc.Get("S.Shell.Error.Forbidden"),
            DownloadErrorKind.ResumeMismatch => Loc.Get("S.Error.ResumeMismatch"),
            DownloadErrorKind.DiskFull => Loc.Get("S.Error.DiskFull"),
            DownloadErrorKind.FileAccess => Loc.Get("S.Error.FileAccess"),
            DownloadErrorKind.UnexpectedContent => Loc.Get("S.Error.UnexpectedContent"),
            DownloadErrorKind.ChecksumMismatch => Loc.Get("S.Error.ChecksumMismatch"),
            DownloadErrorKind.ProcessingFailed => Loc.Format("S.Error.ToolFailed", FirstLine(item.ErrorDetail ?? item.ErrorMessage) ?? ""),
            DownloadErrorKind.ComponentMissing => Loc.Get("S.Error.ComponentMissing"),
            _ => Loc.Get("S.Error.Unknown"),
        };

        if (item.ErrorKind is null or DownloadErrorKind.None
            && FirstLine(item.ErrorMessage) is { } detail)
        {
            message += Environment.NewLine + detail;
        }

        return message;
    }

    /// <summary>
    /// The status cell's detail line - the most specific thing known about the task right now, already in the
    /// display language: a translated technical note (connecting, retrying, verifying, merging), the name of
    /// the queue while the task waits for a slot, or a short note for a finished, paused or failed task.
    /// <paramref name="queueName"/> is resolved by the view model, which owns the queue list.
    /// </summary>
    public static string StatusDetail(DownloadItem item, string? queueName)
    {
        string line = StatusDetailCore(item, queueName);

        // A task that is combining/converting a long video can sit on one step for a long time,
        // so the post-processing progress is shown beside the note.
        return item.Status == DownloadStatus.Processing && item.ProcessingProgress >= 0
            ? WithPercent(line, item.ProcessingProgress)
            : line;
    }

    /// <summary>Adds the post-processing percentage without changing the meaning of the detail text.</summary>
    public static string WithPercent(string text, double fraction) =>
        text + " " + Loc.Percent(Math.Clamp(fraction, 0, 1));

    internal static string StatusDetailCore(DownloadItem item, string? queueName)
    {
        string raw = item.StatusDetail;
        if (IsLive(item.Status) && !string.IsNullOrWhiteSpace(raw)
            && LocalizeDetail(raw.Trim()) is { } live)
        {
            return live;
        }

        return item.Status switch
        {
            DownloadStatus.Downloading => Loc.Get("S.Detail.Receiving"),
            DownloadStatus.Connecting => Loc.Get("S.Detail.Connecting"),
            DownloadStatus.Processing => Loc.Get(IsConverting(item) ? "S.Detail.Converting" : "S.Detail.Merging"),
            DownloadStatus.Completed => Loc.Get("S.Detail.Completed"),
            DownloadStatus.Paused => Loc.Get("S.Detail.Paused"),
            DownloadStatus.Error => FirstLine(ErrorText(item)) ?? Loc.Get("S.Status.Error"),
            DownloadStatus.Queued => string.IsNullOrEmpty(queueName)
                ? Loc.Get("S.Status.Queued")
                : Loc.Format("S.Detail.WaitingInQueue", queueName),
            _ => Loc.Get("S.Detail.NotStarted"),
        };
    }

    /// <summary>
    /// Translates one engine-authored note (including dynamically formatted ones, matched as whole tokens with
    /// documented parameter ordering). A wholly-English note in English mode passes through unchanged; an
    /// unknown note in another language returns null so the caller shows its localized fallback rather than Latin text.
    /// </summary>
    internal static string? LocalizeDetail(string raw)
    {
        switch (raw)
        {
            case "Connecting…": return Loc.Get("S.Detail.Connecting");
            case "Verifying checksum…": return Loc.Get("S.Detail.Verifying");
            case "Merging audio and video…": return Loc.Get("S.Detail.Merging");
            case "Moving the file to its folder…": return Loc.Get("S.Detail.Moving");
            case "Reading video information…": return Loc.Get("S.Detail.Extracting");
            case "Refreshing the video link…" or "Refreshing download address…": return Loc.Get("S.Detail.RefreshingLink");
            case "Downloading subtitles…": return Loc.Get("S.Shell.Detail.Subtitles");
            case "Embedding subtitles…": return Loc.Get("S.Shell.Detail.EmbeddingSubtitles");
            case "Preparing the thumbnail…" or "Preparing…": return Loc.Get("S.Shell.Detail.Preparing");
            case "Finishing the file…" or "Finishing…": return Loc.Get("S.Shell.Detail.Finishing");
            case "Saving audio…": return Loc.Get("S.Detail.Converting");
            case "Switching to the backup downloader…": return Loc.Get("S.Shell.Detail.Fallback");
        }
        if (raw.StartsWith("Converting to ", StringComparison.Ordinal)) return Loc.Get("S.Detail.Converting");

        var retrying = RetryingRegex().Match(raw);
        if (retrying.Success) return Loc.Format("S.Detail.Retrying", Loc.Duration(Number(retrying, "s")), Number(retrying, "a"), Number(retrying, "m"));

        var retry = RetryRegex().Match(raw);
        if (retry.Success) return Loc.Format("S.Shell.Detail.Retry", Number(retry, "a"), Number(retry, "m"));

        var offline = OfflineRegex().Match(raw);
        if (offline.Success) return Loc.Format("S.Shell.Detail.WaitingForNetwork", Loc.Duration(Number(offline, "s")));

        var wait = SiteWaitRegex().Match(raw);
        if (wait.Success) return Loc.Format("S.Shell.Detail.SiteWait", Loc.Duration(Number(wait, "s")));

        // Media notes (probing, quality selection, resume, subtitles/thumbnail, fragment progress) belong to
        // the download view model's localized presentation keys.
        string? media = DownloadText.LocalizeDetail(raw);
        if (media is not null) return media;

        return LocalizationManager.Language == "en" ? raw : null;
    }

    private static int Number(Match m, string group) =>
        int.TryParse(m.Groups[group].Value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : 0;

    /// <summary>Three-digit HTTP status embedded in an engine error message, e.g. "HTTP 503 for ...".</summary>
    private static int? HttpStatusOf(string? message)
    {
        if (string.IsNullOrEmpty(message)) return null;
        var m = HttpStatusRegex().Match(message);
        return m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int code) ? code : null;
    }

    /// <summary>First line of <paramref name="text"/>, trimmed; <c>null</c> when blank.</summary>
    private static string? FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        int i = text.IndexOfAny(['\r', '\n']);
        return (i < 0 ? text : text[..i]).Trim();
    }

    [GeneratedRegex(@"^Retrying in (?<s>\d+) s \((?<a>\d+)/(?<m>\d+)\)$", RegexOptions.CultureInvariant)]
    private static partial Regex RetryingRegex();

    [GeneratedRegex(@"^Retry (?<a>\d+)/(?<m>\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex RetryRegex();

    [GeneratedRegex(@"^Waiting for the network \(retrying in (?<s>\d+) s\)$", RegexOptions.CultureInvariant)]
    private static partial Regex OfflineRegex();

    [GeneratedRegex(@"^Waiting (?<s>\d+) s as required by the site…$", RegexOptions.CultureInvariant)]
    private static partial Regex SiteWaitRegex();

    [GeneratedRegex(@"HTTP (\d{3})", RegexOptions.CultureInvariant)]
    private static partial Regex HttpStatusRegex();
}
