namespace Pelbezo.Core.Models;

/// <summary>A plain file fetched over HTTP, or a media page resolved and fetched by yt-dlp. Synonyms from several
/// generations of callers share a value.</summary>
public enum DownloadKind
{
    File = 0,
    Direct = File,
    Media = 1,
    MediaItem = Media,
    Video = Media,
    Dash = Media,
}
