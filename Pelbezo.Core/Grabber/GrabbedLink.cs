namespace Pelbezo.Core.Grabber;

/// <summary>One link the grabber found, with where it was found and what it looks like.</summary>
public sealed class GrabbedLink
{
    public required string Url { get; init; }

    /// <summary>The file name the address ends in, unescaped; <c>null</c> when it ends in none.</summary>
    public string? FileName { get; init; }

    /// <summary>Lower-case extension without the dot, or "".</summary>
    public string Extension { get; init; } = "";

    public GrabbedLinkKind Kind { get; init; }

    /// <summary>The page the link was on.</summary>
    public string FoundOn { get; init; } = "";

    /// <summary>The link's own text on the page, or "".</summary>
    public string Text { get; init; } = "";

    /// <summary>The type the server gave when the size was probed.</summary>
    public string? ContentType { get; set; }

    /// <summary>The size the server gave when probed; <c>null</c> when not probed or not said.</summary>
    public long? Size { get; set; }
}
