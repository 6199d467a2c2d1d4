using System.Globalization;
using System.Text;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Media;

/// <summary>
/// File names for media downloads: the title (or a template of yt-dlp-style fields) made safe for
/// Windows, with the extension the chosen format will produce.
/// </summary>
public static class MediaFileNames
{
    private const int MaxNameLength = 180;

    /// <summary>
    /// The file name for a media download. A template may use <c>%(title)s</c>, <c>%(uploader)s</c>,
    /// <c>%(id)s</c>, <c>%(playlist_title)s</c> and <c>%(playlist_index)s</c>; without one the title is the name.
    /// </summary>
    public static string Build(MediaRequest media, string? template)
    {
        var title = media.Title ?? media.MediaId ?? "";
        var name = string.IsNullOrWhiteSpace(template) ? title : template
            .Replace("%(title)s", title, StringComparison.Ordinal)
            .Replace("%(uploader)s", media.Uploader ?? "", StringComparison.Ordinal)
            .Replace("%(id)s", media.MediaId ?? "", StringComparison.Ordinal)
            .Replace("%(playlist_title)s", media.PlaylistTitle ?? "", StringComparison.Ordinal)
            .Replace("%(playlist_index)s", media.PlaylistIndex?.ToString("00", CultureInfo.InvariantCulture) ?? "", StringComparison.Ordinal);
        return Sanitize(name, MaxNameLength, "video") + "." + ExtensionFor(media);
    }

    /// <summary>The extension yt-dlp will give the file: the audio format for audio, else the container.</summary>
    public static string ExtensionFor(MediaRequest media)
    {
        if (media.AudioOnly)
        {
            var format = (media.AudioFormat ?? "").Trim().TrimStart('.').ToLowerInvariant();
            return format.Length > 0 && format.All(char.IsAsciiLetterOrDigit) ? format : "m4a";
        }
        return MediaQuality.NormalizeContainer(media.Container);
    }

    /// <summary>
    /// A name Windows accepts: no reserved characters or control characters, no trailing dots or spaces,
    /// not a device name, at most <paramref name="maxLength"/> characters; <paramref name="fallback"/> when
    /// nothing is left.
    /// </summary>
    public static string Sanitize(string name, int maxLength, string fallback)
    {
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        var text = new StringBuilder((name ?? "").Length);
        foreach (var ch in (name ?? "").Normalize(NormalizationForm.FormC))
        {
            if (char.IsControl(ch)) text.Append(' ');
            else if (invalid.Contains(ch)) text.Append('_');
            else text.Append(ch);
        }
        var result = string.Join(' ', text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.', ' ');
        if (maxLength > 0 && result.Length > maxLength)
        {
            result = result[..maxLength];
            if (char.IsHighSurrogate(result[^1])) result = result[..^1];
            result = result.TrimEnd('.', ' ');
        }
        if (FileNameHelper.ReservedNames.Contains(result.Split('.')[0])) result = "_" + result;
        return result.Length == 0 ? fallback : result;
    }
}
