using System.Globalization;

namespace Pelbezo.Core.Media;

/// <summary>
/// The rules that turn yt-dlp's formats into picker rows and a saved preference into a yt-dlp <c>-f</c>
/// selector. MP4 prefers H.264 with AAC so the file plays everywhere; MKV and WebM take the best tracks of
/// any codec.
/// </summary>
public static class MediaQuality
{
    /// <summary>The MP3 bitrates offered for conversion, best first.</summary>
    private static readonly int[] Mp3Bitrates = [320, 192, 128];

    private static readonly HashSet<string> AudioExtensions =
        new(["m4a", "mp3", "opus", "ogg", "oga", "wav", "flac", "aac", "weba"], StringComparer.OrdinalIgnoreCase);

    /// <summary>"mp4", "mkv" or "webm"; anything else (or nothing) is "mp4".</summary>
    public static string NormalizeContainer(string? c)
    {
        var value = (c ?? "").Trim().TrimStart('.').ToLowerInvariant();
        return value is "mkv" or "webm" ? value : "mp4";
    }

    /// <summary>
    /// The yt-dlp format selector for a preference ("1080", "best", "audio" or null) and container. Each
    /// choice falls back step by step to "best", so a page without the preferred tracks still downloads.
    /// </summary>
    public static string SelectorFor(string? preferredQuality, string container, bool audioOnly)
    {
        container = NormalizeContainer(container);
        if (audioOnly || string.Equals(preferredQuality?.Trim(), "audio", StringComparison.OrdinalIgnoreCase))
            return container == "mp4" ? "bestaudio[ext=m4a]/bestaudio/best" : "bestaudio/best";

        var h = PreferredHeight(preferredQuality);
        var limit = h > 0 ? $"[height<={h.ToString(CultureInfo.InvariantCulture)}]" : "";
        string[] steps = container switch
        {
            "mp4" => [$"bestvideo{limit}[vcodec^=avc1]+bestaudio[ext=m4a]", $"best{limit}[ext=mp4]", $"bestvideo{limit}+bestaudio", $"best{limit}", "best"],
            "webm" => [$"bestvideo{limit}[ext=webm]+bestaudio[ext=webm]", $"bestvideo{limit}+bestaudio", $"best{limit}", "best"],
            _ => [$"bestvideo{limit}+bestaudio", $"best{limit}", "best"],
        };
        return string.Join('/', steps.Distinct());
    }

    /// <summary>
    /// The row a saved preference picks: the tallest at or below the preferred height, else the smallest
    /// there is; "best" (or no number) is the first row, which is the tallest.
    /// </summary>
    public static QualityOption? PickPreferred(IReadOnlyList<QualityOption> options, string preference)
    {
        if (options.Count == 0) return null;
        var wanted = PreferredHeight(preference);
        if (wanted == 0)
            return options[0];
        return options.Where(o => o.Height > 0 && o.Height <= wanted)
                   .OrderByDescending(o => o.Height).ThenBy(o => o.IsHdr).ThenByDescending(o => o.Fps).FirstOrDefault()
               ?? options.Where(o => o.Height > 0).OrderBy(o => o.Height).FirstOrDefault()
               ?? options[0];
    }

    /// <summary>The height a preference names by its digits ("1080", "720p"); 0 for "best", "audio" or nothing.</summary>
    private static int PreferredHeight(string? preference)
    {
        var digits = new string((preference ?? "").Where(char.IsAsciiDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var height) && height > 0 ? height : 0;
    }

    /// <summary>A codec's common name ("H.264", "VP9", "AAC", "Opus"…), or null when unknown or absent.</summary>
    public static string? CodecFamily(string? codec)
    {
        var c = (codec ?? "").Trim().ToLowerInvariant();
        if (c.Length == 0 || c == "none") return null;
        return c switch
        {
            _ when c.StartsWith("avc", StringComparison.Ordinal) || c.StartsWith("h264", StringComparison.Ordinal) => "H.264",
            _ when c.StartsWith("hev", StringComparison.Ordinal) || c.StartsWith("hvc", StringComparison.Ordinal) || c.StartsWith("h265", StringComparison.Ordinal) => "H.265",
            _ when c.StartsWith("vp09", StringComparison.Ordinal) || c.StartsWith("vp9", StringComparison.Ordinal) => "VP9",
            _ when c.StartsWith("vp8", StringComparison.Ordinal) => "VP8",
            _ when c.StartsWith("av01", StringComparison.Ordinal) || c == "av1" => "AV1",
            _ when c.StartsWith("mp4a", StringComparison.Ordinal) || c == "aac" => "AAC",
            _ when c.StartsWith("opus", StringComparison.Ordinal) => "Opus",
            _ when c.StartsWith("mp3", StringComparison.Ordinal) || c == "mp4a.40.34" => "MP3",
            _ when c.StartsWith("vorbis", StringComparison.Ordinal) => "Vorbis",
            _ when c.StartsWith("flac", StringComparison.Ordinal) => "FLAC",
            _ when c.StartsWith("ec-3", StringComparison.Ordinal) || c.StartsWith("eac3", StringComparison.Ordinal) => "E-AC-3",
            _ when c.StartsWith("ac-3", StringComparison.Ordinal) || c.StartsWith("ac3", StringComparison.Ordinal) => "AC-3",
            _ => null,
        };
    }

    /// <summary>
    /// Whether the format carries video. yt-dlp writes "none" for a missing track and nothing when it does
    /// not know; an unknown codec on an audio file extension is audio, otherwise it is taken to be video.
    /// </summary>
    public static bool HasVideoStream(MediaFormat f)
    {
        if (IsStoryboard(f) || f.VCodec == "none") return false;
        if (f.VCodec is not null || f.Height > 0 || f.Width > 0) return true;
        return !AudioExtensions.Contains(f.Ext) && f.ACodec is null or "none";
    }

    /// <summary>Whether the format carries audio; an unknown audio codec counts as audio, as yt-dlp counts it.</summary>
    public static bool HasAudioStream(MediaFormat f) => !IsStoryboard(f) && f.ACodec != "none";

    private static bool IsStoryboard(MediaFormat f) =>
        string.Equals(f.Ext, "mhtml", StringComparison.OrdinalIgnoreCase) || string.Equals(f.Protocol, "mhtml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The picker's rows: one video row per height, frame-rate class and dynamic range (tallest first),
    /// each with the best video track for the container and, when it has no sound, the best audio track;
    /// then the audio rows (M4A and Opus as the site sends them, MP3 conversions).
    /// </summary>
    internal static List<QualityOption> BuildOptions(MediaInfo info, string container)
    {
        container = NormalizeContainer(container);
        var video = info.Formats.Where(HasVideoStream).ToList();
        var audioOnly = info.Formats.Where(f => HasAudioStream(f) && !HasVideoStream(f)).ToList();
        var bestAudio = audioOnly.OrderByDescending(f => AudioFits(f, container)).ThenByDescending(AudioRate).FirstOrDefault();
        var options = new List<QualityOption>();

        var groups = video.GroupBy(f => (Height: f.Height ?? 0, Fps: FpsClass(f.Fps), Hdr: IsHdr(f)))
            .OrderByDescending(g => g.Key.Height).ThenByDescending(g => g.Key.Fps).ThenBy(g => g.Key.Hdr);
        foreach (var group in groups)
        {
            var pick = group.OrderByDescending(f => VideoFits(f, container))
                .ThenByDescending(f => HasAudioStream(f) && bestAudio is null)
                .ThenByDescending(f => f.Tbr ?? f.Vbr ?? 0).First();
            var audio = HasAudioStream(pick) ? null : bestAudio;
            var (size, approx) = SizeOf(pick, info.Duration);
            if (audio is not null)
            {
                var (audioSize, audioApprox) = SizeOf(audio, info.Duration);
                size = size > 0 && audioSize > 0 ? size + audioSize : 0;
                approx |= audioApprox;
            }
            var key = group.Key;
            options.Add(new QualityOption
            {
                Kind = "video",
                Label = key.Height > 0
                    ? key.Height.ToString(CultureInfo.InvariantCulture) + "p" + (key.Fps > 32 ? key.Fps.ToString(CultureInfo.InvariantCulture) : "") + (key.Hdr ? " HDR" : "")
                    : $"Video ({pick.FormatId})",
                VideoFormatId = pick.FormatId,
                AudioFormatId = audio?.FormatId,
                Height = key.Height,
                Fps = pick.Fps ?? 0,
                IsHdr = key.Hdr,
                Container = container,
                VideoCodec = CodecFamily(pick.VCodec),
                AudioCodec = CodecFamily(audio?.ACodec ?? pick.ACodec),
                EstimatedSize = size,
                SizeIsApproximate = approx,
                IsDirect = audio is null && HasAudioStream(pick),
            });
        }
        foreach (var option in options)
            option.Detail = string.Join(" · ", new[] { option.Container.ToUpperInvariant(), option.VideoCodec, option.AudioCodec }.Where(p => p is not null));

        AddAudioOptions(options, info, audioOnly, video);
        return options;
    }

    private static void AddAudioOptions(List<QualityOption> options, MediaInfo info, List<MediaFormat> audioOnly, List<MediaFormat> video)
    {
        var m4a = audioOnly.Where(f => f.Ext.Equals("m4a", StringComparison.OrdinalIgnoreCase) || CodecFamily(f.ACodec) == "AAC")
            .OrderByDescending(AudioRate).FirstOrDefault();
        var opus = audioOnly.Where(f => CodecFamily(f.ACodec) == "Opus").OrderByDescending(AudioRate).FirstOrDefault();
        if (m4a is not null) options.Add(KeptAudio(m4a, "m4a", info.Duration));
        if (opus is not null) options.Add(KeptAudio(opus, "opus", info.Duration));

        // MP3 is converted from the best audio there is, or from the video's own sound when the page has no
        // separate audio track; a page with no sound at all gets no audio rows.
        var source = audioOnly.OrderByDescending(AudioRate).FirstOrDefault();
        if (source is null && !video.Any(HasAudioStream)) return;
        var rates = Mp3Bitrates.ToList();
        var sourceKbps = source is null ? 0 : (int)Math.Round(AudioRate(source));
        if (source is not null && CodecFamily(source.ACodec) == "MP3" && sourceKbps > 0 && !rates.Contains(sourceKbps))
            rates.Insert(0, sourceKbps);
        foreach (var kbps in rates)
        {
            var size = info.Duration is > 0 ? (long)(kbps * 1000 / 8.0 * info.Duration.Value) : 0;
            options.Add(new QualityOption
            {
                Kind = "audio",
                Label = "MP3 · " + kbps.ToString(CultureInfo.InvariantCulture) + " kbps",
                AudioFormatId = source?.FormatId,
                Container = "mp3",
                AudioFormat = "mp3",
                AudioBitrateKbps = kbps,
                AudioCodec = "MP3",
                Detail = "MP3",
                EstimatedSize = size,
                SizeIsApproximate = true,
            });
        }
    }

    private static QualityOption KeptAudio(MediaFormat f, string format, double? duration)
    {
        var (size, approx) = SizeOf(f, duration);
        return new QualityOption
        {
            Kind = "audio",
            Label = format == "m4a" ? "M4A" : "Opus",
            Detail = CodecFamily(f.ACodec) ?? format.ToUpperInvariant(),
            AudioFormatId = f.FormatId,
            Container = format,
            AudioFormat = format,
            AudioCodec = CodecFamily(f.ACodec),
            EstimatedSize = size,
            SizeIsApproximate = approx,
        };
    }

    private static int FpsClass(double? fps) => fps is > 32 ? (int)Math.Round(fps.Value) : 0;

    private static bool IsHdr(MediaFormat f) =>
        f.DynamicRange is { Length: > 0 } range && !range.Equals("SDR", StringComparison.OrdinalIgnoreCase);

    private static bool VideoFits(MediaFormat f, string container) => container switch
    {
        "mp4" => CodecFamily(f.VCodec) == "H.264" || (f.VCodec is null && f.Ext.Equals("mp4", StringComparison.OrdinalIgnoreCase)),
        "webm" => f.Ext.Equals("webm", StringComparison.OrdinalIgnoreCase) || CodecFamily(f.VCodec) is "VP9" or "AV1",
        _ => true,
    };

    private static bool AudioFits(MediaFormat f, string container) => container switch
    {
        "mp4" => f.Ext.Equals("m4a", StringComparison.OrdinalIgnoreCase) || CodecFamily(f.ACodec) == "AAC",
        "webm" => f.Ext.Equals("webm", StringComparison.OrdinalIgnoreCase) || CodecFamily(f.ACodec) == "Opus",
        _ => true,
    };

    private static double AudioRate(MediaFormat f) => f.Abr ?? f.Tbr ?? 0;

    /// <summary>The format's size: exact when yt-dlp knows it, else approximate from its bitrate and the duration.</summary>
    private static (long Size, bool Approximate) SizeOf(MediaFormat f, double? duration)
    {
        if (f.FileSize is > 0) return (f.FileSize.Value, false);
        if (f.FileSizeApprox is > 0) return (f.FileSizeApprox.Value, true);
        var rate = f.Tbr ?? ((f.Vbr ?? 0) + (f.Abr ?? 0));
        return rate > 0 && duration is > 0 ? ((long)(rate * 1000 / 8 * duration.Value), true) : (0, true);
    }
}
