namespace Pelbezo.Core.Grabber;

/// <summary>What a grabbed link points at, as the grabber's type filters group it.</summary>
public enum GrabbedLinkKind
{
    Other,
    Page,
    Video,
    Audio,
    Image,
    Archive,
    Document,
    Program,

    /// <summary>A streaming manifest other than HLS (DASH <c>.mpd</c>, <c>.f4m</c>, <c>.ism</c>).</summary>
    Stream,

    /// <summary>An HLS playlist.</summary>
    M3u8,
}
