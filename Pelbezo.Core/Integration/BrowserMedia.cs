namespace Pelbezo.Core.Integration;

/// <summary>A media page the extension handed over: the page, what it already knows of its streams, and any choice made in the page.</summary>
public sealed class BrowserMedia
{
    public string PageUrl { get; set; } = "";

    public string? Title { get; set; }

    public string? Referrer { get; set; }

    public string? UserAgent { get; set; }

    /// <summary>The page's cookies, for a site that needs a signed-in session.</summary>
    public IReadOnlyList<NetscapeCookie> Cookies { get; set; } = [];

    /// <summary>Streams the extension saw the page load.</summary>
    public IReadOnlyList<SniffedStream> Streams { get; set; } = [];

    public bool AudioOnly { get; set; }

    /// <summary>The quality asked for ("1080", "best", "audio").</summary>
    public string? Quality { get; set; }

    public string? QualityLabel { get; set; }

    public string? VideoFormatId { get; set; }

    public string? AudioFormatId { get; set; }

    public string? Container { get; set; }

    public IReadOnlyDictionary<string, string>? Headers { get; set; }

    /// <summary>The user already chose in the page's own menu: download without opening the picker.</summary>
    public bool IsFinalChoice { get; set; }
}
