namespace Pelbezo.Core.Media;

/// <summary>
/// What yt-dlp reports about one media page (its info dictionary), reduced to what the picker, the
/// browser's formats menu and the download list show. Lists are never null so callers can add to them.
/// </summary>
public sealed class MediaInfo
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Channel { get; set; }
    public string? Uploader { get; set; }
    public string? Artist { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? WebpageUrl { get; set; }
    public string? Extractor { get; set; }

    /// <summary>yt-dlp's live_status: "not_live", "is_live", "is_upcoming", "was_live", "post_live".</summary>
    public string? LiveStatus { get; set; }

    public double? Duration { get; set; }
    public long? ViewCount { get; set; }
    public DateTime? UploadDate { get; set; }
    public bool IsLive { get; set; }

    /// <summary>The clip a page names (a shared link with a start and end), in seconds.</summary>
    public double? SectionStart { get; set; }
    public double? SectionEnd { get; set; }

    /// <summary>
    /// For posts that hold several videos (e.g. X/Twitter): which one this is (1-based) and how many
    /// there are. EntryCount above 1 makes the picker show the entry tiles.
    /// </summary>
    public int? EntryIndex { get; set; }
    public int EntryCount { get; set; } = 1;

    public List<MediaFormat> Formats { get; set; } = [];
    public List<SubtitleTrack> Subtitles { get; set; } = [];
    public List<MediaChapter> Chapters { get; set; } = [];
}

/// <summary>One of yt-dlp's formats: a progressive file, a video-only or an audio-only track.</summary>
public sealed class MediaFormat
{
    public string FormatId { get; set; } = "";
    public string Ext { get; set; } = "";
    public string? Container { get; set; }
    public string? Protocol { get; set; }
    public string? Url { get; set; }

    /// <summary>"none" means the format has no video (audio only); null means yt-dlp does not know.</summary>
    public string? VCodec { get; set; }

    /// <summary>"none" means the format has no audio (video only); null means yt-dlp does not know.</summary>
    public string? ACodec { get; set; }

    public string? DynamicRange { get; set; }
    public string? FormatNote { get; set; }
    public string? Language { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Asr { get; set; }
    public int? AudioChannels { get; set; }
    public int? LanguagePreference { get; set; }
    public double? Fps { get; set; }
    public double? Tbr { get; set; }
    public double? Vbr { get; set; }
    public double? Abr { get; set; }
    public long? FileSize { get; set; }
    public long? FileSizeApprox { get; set; }
    public long? HttpChunkSize { get; set; }
}

/// <summary>A chapter of the video, in seconds from its start.</summary>
public sealed class MediaChapter
{
    public double StartTime { get; set; }
    public double EndTime { get; set; }
    public string? Title { get; set; }
}

/// <summary>A subtitle language the page offers; automatic ones are the site's machine captions.</summary>
public sealed class SubtitleTrack
{
    public string Language { get; set; } = "";
    public string? Name { get; set; }
    public bool IsAutomatic { get; set; }
}

/// <summary>A playlist as listed (flat): its own details and its entries in order.</summary>
public sealed class PlaylistInfo
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Uploader { get; set; }
    public string? WebpageUrl { get; set; }
    public string? Extractor { get; set; }
    public int? TotalCount { get; set; }
    public List<PlaylistEntry> Entries { get; set; } = [];
}

/// <summary>One entry of a flat playlist listing; Index is its 1-based place in the playlist.</summary>
public sealed class PlaylistEntry
{
    public int Index { get; set; }
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Title { get; set; }
    public double? Duration { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? Channel { get; set; }
    public long? ViewCount { get; set; }
}

/// <summary>
/// One row of the quality picker: a video height (with its best video and audio tracks) or an audio
/// format. IsDirect marks a single progressive file that needs no merging, the fast path.
/// </summary>
public sealed class QualityOption
{
    /// <summary>"video" or "audio".</summary>
    public string Kind { get; set; } = "video";
    public string Label { get; set; } = "";
    public string? Detail { get; set; }
    public string? VideoFormatId { get; set; }
    public string? AudioFormatId { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    public bool IsHdr { get; set; }
    public string Container { get; set; } = "mp4";
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }

    /// <summary>For audio rows: the file format produced ("m4a", "opus", "mp3").</summary>
    public string? AudioFormat { get; set; }

    /// <summary>For audio rows: the target bitrate of a conversion, 0 when the source is kept.</summary>
    public int AudioBitrateKbps { get; set; }

    public long EstimatedSize { get; set; }
    public bool SizeIsApproximate { get; set; }
    public bool IsDirect { get; set; }
}

/// <summary>How an extraction runs: the browser's cookies, whether a playlist link means only the video it names, and the page that linked it.</summary>
public sealed class MediaExtractOptions
{
    public string? CookiesFile { get; set; }
    public bool NoPlaylist { get; set; }
    public string? Referrer { get; set; }
}
