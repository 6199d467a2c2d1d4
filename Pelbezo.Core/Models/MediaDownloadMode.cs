namespace Pelbezo.Core.Models;

/// <summary>How a media download runs: through yt-dlp with its tracks (Normal), or as streams the browser sniffed,
/// fetched without a video page to resolve (Videoless).</summary>
public enum MediaDownloadMode
{
    Normal = 0,
    Videoless = 1,
}
