namespace Pelbezo.Core.Integration;

/// <summary>
/// What the browser extension needs of the capture settings, sent in a ping's reply. The app compares its serialized
/// form after each settings change and asks the extension to refresh only when it differs.
/// </summary>
public sealed class CaptureConfig
{
    public bool Enabled { get; init; }

    /// <summary>Extensions without the dot ("zip", "mp4").</summary>
    public IReadOnlyList<string> FileTypes { get; init; } = [];

    /// <summary>Files smaller than this (KB) stay with the browser; 0 captures all.</summary>
    public int MinSizeKb { get; init; }

    /// <summary>Host patterns ("*.example.com") the extension leaves alone.</summary>
    public IReadOnlyList<string> ExcludedSites { get; init; } = [];

    public bool ShowVideoButton { get; init; }

    public bool ShowYouTubeButton { get; init; }
}
