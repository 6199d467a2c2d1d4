namespace Pelbezo.Core.Grabber;

/// <summary>How far a scan goes and what it keeps.</summary>
public sealed class GrabberOptions
{
    /// <summary>How many links deep to follow pages: 0 = the start page only.</summary>
    public int Depth { get; init; }

    /// <summary>Follow only pages on the start page's own site.</summary>
    public bool SameSiteOnly { get; init; } = true;

    /// <summary>Keep only files with these extensions (without the dot); empty keeps every file. Pages are always kept.</summary>
    public IReadOnlyList<string> FileTypes { get; init; } = [];

    /// <summary>Ask the server for each file's size and type.</summary>
    public bool ProbeSizes { get; init; }

    /// <summary>At most this many pages are read, the start page included.</summary>
    public int MaxPages { get; init; } = 50;
}
