using Pelbezo.Core.Models;

namespace Pelbezo.Core.Integration;

/// <summary>One link of a page the extension collected for the Link Grabber.</summary>
public sealed class BrowserLink
{
    public required string Url { get; init; }

    /// <summary>The link's text on the page, or "".</summary>
    public string Text { get; init; } = "";
}

/// <summary>One <c>grabLinks</c> message: a slice of a page's links, numbered from 0, the last one marked.</summary>
public sealed class GrabLinksChunk
{
    public string? PageUrl { get; init; }

    public string? PageTitle { get; init; }

    public int Chunk { get; init; }

    public bool Last { get; init; }

    public IReadOnlyList<BrowserLink> Links { get; init; } = [];
}

/// <summary>One link of a <c>downloadBatch</c>, with what the browser sends along to fetch it.</summary>
public sealed class BatchLink
{
    public required string Url { get; init; }

    public string? Referrer { get; init; }

    /// <summary>A Cookie header's value.</summary>
    public string? Cookies { get; init; }

    public string? UserAgent { get; init; }
}

/// <summary>A <c>download</c> the browser caught: the request to add, the page's title, and whether to add it without asking.</summary>
public sealed class BrowserDownload
{
    public required NewDownloadRequest Request { get; init; }

    public string? PageTitle { get; init; }

    /// <summary>The extension asked for no confirmation dialog (its "download silently" choice).</summary>
    public bool Silent { get; init; }
}
