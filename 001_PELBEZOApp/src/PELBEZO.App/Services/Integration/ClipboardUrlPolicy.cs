using Pelbezo.Core.Grabber;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Decides whether copied text is a link worth offering to download: a single short piece of text
/// holding one web address that names a file of a type the capture settings list, or a media page.
/// Anything else (a paragraph, a page address, several links) is left alone, so copying text for
/// other reasons never brings up the prompt.
/// </summary>
internal sealed class ClipboardUrlPolicy
{
    /// <summary>Longer copied text is a document, not a link.</summary>
    private const int MaxTextLength = 2048;

    private readonly IMediaService _media;

    public ClipboardUrlPolicy(IMediaService media)
    {
        _media = media;
    }

    /// <summary>The address to offer, or null when the text should be ignored.</summary>
    public string? Pick(string? text, CaptureSettings capture)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTextLength)
            return null;
        var urls = ClipboardUrlParser.Extract(text.Trim());
        if (urls.Count != 1)
            return null;
        var url = urls[0];
        if (_media.IsMediaPageUrl(url))
            return url;
        var extension = Path.GetExtension(new Uri(url).AbsolutePath).TrimStart('.');
        return extension.Length > 0 && capture.FileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase)
            ? url
            : null;
    }
}
