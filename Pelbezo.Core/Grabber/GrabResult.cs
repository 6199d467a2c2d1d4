namespace Pelbezo.Core.Grabber;

/// <summary>What a scan found: every link once, in page order, and what went wrong on the way.</summary>
public sealed class GrabResult
{
    public List<GrabbedLink> Links { get; init; } = [];

    public int PagesScanned { get; init; }

    /// <summary>The start page's title.</summary>
    public string? Title { get; init; }

    /// <summary>Pages past the first that could not be read, one line each; the scan goes on without them.</summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}
