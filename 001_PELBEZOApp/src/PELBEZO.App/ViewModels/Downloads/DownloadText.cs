using System.Net.Http;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.ViewModels.Settings;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// The download dialogs' words for one download: its detail line, sizes, percentages, errors and
/// the names of its category and queue, in the interface language. The list's own wording lives
/// in <see cref="DownloadTexts"/>; the dialogs say the same things, so most of it is asked there.
/// </summary>
public static class DownloadText
{
    /// <summary>What the download is doing now, the queue named while it waits for a slot. The
    /// dialog adds its own percentage to a metered processing pass, so none is added here.</summary>
    public static string Detail(DownloadItem item, IReadOnlyList<QueueDefinition> queues)
    {
        var queue = item.QueueId is { } id ? queues.FirstOrDefault(q => q.Id == id) : null;
        return DownloadTexts.StatusDetailCore(item, queue is null ? null : QueueName(queue));
    }

    /// <summary>The error in full, or the failed status word when the item says nothing more.</summary>
    public static string Error(DownloadItem item) => DownloadTexts.ErrorText(item) ?? Loc.Get("S.Status.Error");

    /// <summary>The error's first line, for the one-line status under the progress bar.</summary>
    public static string ShortError(DownloadItem item)
    {
        string text = Error(item);
        int end = text.IndexOfAny(['\r', '\n']);
        return end < 0 ? text : text[..end];
    }

    /// <summary>A failure in the user's words: engine failures by their kind, file-system ones as
    /// access problems, anything else by its own message.</summary>
    public static string Error(Exception ex) => ex switch
    {
        DownloadException d => Error(new DownloadItem { Status = DownloadStatus.Error, ErrorKind = d.Kind, ErrorMessage = d.Message }),
        UnauthorizedAccessException => Loc.Get("S.Error.FileAccess"),
        HttpRequestException => Loc.Get("S.Error.Network"),
        TimeoutException => Loc.Get("S.Error.Timeout"),
        _ => string.IsNullOrWhiteSpace(ex.Message) ? Loc.Get("S.Error.Unknown") : ex.Message,
    };

    /// <summary>A size, or "Unknown" before the server has said.</summary>
    public static string Size(long bytes) => bytes > 0 ? Loc.Bytes(bytes) : Loc.Get("S.Common.Unknown");

    /// <summary>"12.3 MB (27%)": the bytes in, with the share of the whole once the size is known.
    /// The percentage carries at most <paramref name="decimals"/> decimals, rounded down.</summary>
    public static string Downloaded(long downloaded, long total, int decimals)
    {
        string bytes = Loc.Bytes(Math.Max(0, downloaded));
        if (total <= 0) return bytes;
        double scale = Math.Pow(10, Math.Clamp(decimals, 0, 4));
        double percent = Math.Floor(Math.Clamp((double)downloaded / total, 0, 1) * 100 * scale) / scale;
        var style = Loc.NumberStyle;
        string number = percent.ToString("0." + new string('#', Math.Clamp(decimals, 0, 4)), System.Globalization.CultureInfo.InvariantCulture)
            .Replace(".", style.DecimalSeparator, StringComparison.Ordinal);
        return Loc.Format("S.Details.DownloadedValue", bytes, string.Format(System.Globalization.CultureInfo.InvariantCulture, style.PercentFormat, number));
    }

    /// <summary>A whole percentage ("42%"), rounded down, isolated for a right-to-left sentence.</summary>
    public static string WholePercent(double fraction) => Loc.Percent(Math.Floor(Math.Clamp(fraction, 0, 1) * 100) / 100);

    /// <summary>The same without the isolation, for a value inside a placeholder of its own.</summary>
    public static string PlainWholePercent(double fraction) => Loc.PercentText(Math.Floor(Math.Clamp(fraction, 0, 1) * 100) / 100);

    /// <summary>Whether a stopped download can go on from where it is; null when nothing is known yet.
    /// Media downloads always can: yt-dlp keeps its part files.</summary>
    public static bool? ResumeOf(DownloadItem item) =>
        item.Kind == DownloadKind.Media ? true
        : item.Transfer is { ResumeSupported: false, TotalBytes: <= 0, FinalUrl: null or "", Segments.Count: 0 } ? null
        : item.Transfer.ResumeSupported;

    public static string Resume(bool? resumable) => Loc.Get(resumable switch
    {
        true => "S.Common.Yes",
        false => "S.Common.No",
        null => "S.Common.Unknown",
    });

    public static string CategoryName(Category category) => CategoryNames.Display(category.Key, category.Name ?? "");

    public static string QueueName(QueueDefinition queue) => QueueItemViewModel.DisplayName(queue);

    /// <summary>The tracks of a media download (video, then audio), each with its own transfer.</summary>
    public static MediaStreamState[] StreamsOf(DownloadItem item) => item.Media?.Streams.ToArray() ?? [];

    /// <summary>
    /// A note a media download passes on from yt-dlp, which names its post-processing step by a
    /// bracketed tag ("[Merger] Merging formats into …"); null for anything else, so the caller
    /// falls back to its own wording.
    /// </summary>
    internal static string? LocalizeDetail(string raw)
    {
        if (!raw.StartsWith('[')) return null;
        int end = raw.IndexOf(']');
        return end < 0 ? null : raw[1..end] switch
        {
            "Merger" or "VideoRemuxer" => Loc.Get("S.Detail.Merging"),
            "ExtractAudio" or "VideoConvertor" => Loc.Get("S.Detail.Converting"),
            "EmbedSubtitle" => Loc.Get("S.Shell.Detail.EmbeddingSubtitles"),
            "SubtitlesConvertor" => Loc.Get("S.Shell.Detail.Subtitles"),
            "EmbedThumbnail" or "ThumbnailsConvertor" => Loc.Get("S.Shell.Detail.Preparing"),
            "FixupM3u8" or "FixupM4a" or "FixupStretched" or "FixupDuplicateMoov" or "FixupTimestamp" or "Metadata" => Loc.Get("S.Shell.Detail.Finishing"),
            "MoveFiles" => Loc.Get("S.Detail.Moving"),
            _ => null,
        };
    }
}
