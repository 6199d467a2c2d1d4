namespace Pelbezo.Core.Engine;

/// <summary>What a probe learnt about an address before anything is downloaded: where it ends up after redirects, the
/// size, whether it resumes, its type and the name the server suggests.</summary>
public sealed class ProbeResult
{
    /// <summary>The address after every redirect.</summary>
    public Uri? FinalUrl { get; set; }

    public int StatusCode { get; set; }

    /// <summary>-1 when the server does not say.</summary>
    public long TotalBytes { get; set; } = -1;

    /// <summary>The server answers byte ranges, so the file can be split and resumed.</summary>
    public bool AcceptRanges { get; set; }

    public string? ContentType { get; set; }

    /// <summary>From Content-Disposition, else the last part of the final address.</summary>
    public string? FileName { get; set; }

    /// <summary>The answer is a web page rather than a file (an expired link usually lands on one).</summary>
    public bool IsHtml { get; set; }
}
