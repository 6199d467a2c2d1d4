namespace Pelbezo.Core.Integration;

/// <summary>A media stream the browser extension saw a page load.</summary>
public sealed class SniffedStream
{
    public string Url { get; set; } = "";

    /// <summary>"hls", "dash" or "file".</summary>
    public string? Kind { get; set; }

    public string? Mime { get; set; }

    public long? Size { get; set; }
}
