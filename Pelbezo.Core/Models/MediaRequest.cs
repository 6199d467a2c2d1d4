using Pelbezo.Core.Integration;

namespace Pelbezo.Core.Models;

/// <summary>The media part of a download: the page yt-dlp resolves, the chosen formats and what to embed, and the
/// per-track transfer state that lets it resume.</summary>
public sealed class MediaRequest
{
    public string PageUrl { get; set; } = "";

    public string? Title { get; set; }

    public string? Uploader { get; set; }

    public string? ThumbnailUrl { get; set; }

    public string? Extractor { get; set; }

    public string? MediaId { get; set; }

    public double? DurationSeconds { get; set; }

    /// <summary>The yt-dlp -f expression.</summary>
    public string? FormatSelector { get; set; }

    public string? VideoFormatId { get; set; }

    public string? AudioFormatId { get; set; }

    public string? QualityLabel { get; set; }

    public string? PreferredQuality { get; set; }

    public string? Container { get; set; }

    public bool AudioOnly { get; set; }

    public string? AudioFormat { get; set; }

    public int AudioBitrateKbps { get; set; }

    public bool EmbedThumbnail { get; set; }

    public bool EmbedMetadata { get; set; }

    public bool EmbedSubtitles { get; set; }

    public List<string> SubtitleLanguages { get; set; } = [];

    /// <summary>Language → why its subtitles could not be had.</summary>
    public Dictionary<string, string>? MissingSubtitles { get; set; }

    public string? PlaylistId { get; set; }

    public string? PlaylistTitle { get; set; }

    public int? PlaylistIndex { get; set; }

    public int? EntryIndex { get; set; }

    /// <summary>Streams the browser saw on the page (HLS, DASH, files).</summary>
    public List<SniffedStream>? SniffedStreams { get; set; }

    /// <summary>One entry per track (video, audio) with its own transfer state.</summary>
    public List<MediaStreamState> Streams { get; set; } = [];

    /// <summary>The Netscape cookies file for this job.</summary>
    public string? CookiesFile { get; set; }

    public MediaDownloadMode Mode { get; set; }
}

/// <summary>One track of a media download.</summary>
public sealed class MediaStreamState
{
    /// <summary>"video" or "audio".</summary>
    public string Role { get; set; } = "";

    public string? Ext { get; set; }

    public bool Completed { get; set; }

    public TransferState Transfer { get; set; } = new();
}
