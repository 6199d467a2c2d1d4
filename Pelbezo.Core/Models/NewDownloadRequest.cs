namespace Pelbezo.Core.Models;

/// <summary>What a caller asks the download manager to add. Unset fields are filled from settings, the probe and the
/// category rules.</summary>
public sealed class NewDownloadRequest
{
    public string Url { get; set; } = "";

    public DownloadKind Kind { get; set; }

    public string? FileName { get; set; }

    public string? Category { get; set; }

    public string? SaveDirectory { get; set; }

    public string? Description { get; set; }

    public string? QueueId { get; set; }

    public string? Referrer { get; set; }

    /// <summary>The raw Cookie header; turned into a Netscape file when yt-dlp needs it.</summary>
    public string? Cookies { get; set; }

    public string? UserAgent { get; set; }

    public Dictionary<string, string>? Headers { get; set; }

    public string? ContentType { get; set; }

    public long? KnownSize { get; set; }

    public int? Connections { get; set; }

    /// <summary>"algo:hex", e.g. "sha256:…".</summary>
    public string? ExpectedChecksum { get; set; }

    /// <summary>Where the link came from: "browser", "batch", "clipboard", "grabber", …</summary>
    public string? Source { get; set; }

    public MediaRequest? Media { get; set; }
}
