namespace Pelbezo.Core.Util;

/// <summary>Address checks shared by Core and the app.</summary>
public static class Url
{
    /// <summary>Parses <paramref name="text"/> as an absolute http or https address (surrounding spaces ignored).</summary>
    public static bool TryCreateHttp(string? text, out Uri uri)
    {
        if (Uri.TryCreate(text?.Trim(), UriKind.Absolute, out Uri? parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrEmpty(parsed.Host))
        {
            uri = parsed;
            return true;
        }
        uri = null!;
        return false;
    }
}
