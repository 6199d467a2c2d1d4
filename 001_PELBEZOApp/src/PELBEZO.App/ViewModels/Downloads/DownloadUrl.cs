using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// Download addresses as the dialogs take them: typed or pasted text made into an http, https or
/// ftp address, and the sign-in an address may carry ("ftp://user:pass@host/") read, moved or
/// hidden, so a password is never shown in a window or sent twice.
/// </summary>
public static class DownloadUrl
{
    /// <summary>
    /// Makes <paramref name="text"/> an absolute download address: surrounding spaces go, and an
    /// address typed without its scheme ("example.com/file.zip") gets http://, which a server
    /// that wants https redirects. Anything else, or an address without a host, is refused.
    /// </summary>
    public static bool TryNormalize(string? text, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        string value = text?.Trim() ?? "";
        if (value.Length == 0 || value.Any(char.IsWhiteSpace)) return false;
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            // A bare host needs a dot (or to be this machine) to be taken for one; "name:" other than a port
            // is a scheme of its own (mailto:, file:), which is not a download.
            string host = value.Split('/', '?', '#')[0];
            if (!host.Contains('.') && !host.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)) return false;
            int colon = host.IndexOf(':');
            if (colon >= 0 && (colon == host.Length - 1 || !host[(colon + 1)..].All(char.IsAsciiDigit))) return false;
            value = "http://" + value;
        }
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed) || parsed.Host.Length == 0
            || parsed.Scheme is not ("http" or "https" or "ftp"))
            return false;
        uri = parsed;
        return true;
    }

    public static bool IsValid(string? text) => TryNormalize(text, out _);

    /// <summary>The address <paramref name="text"/> makes, or null.</summary>
    public static Uri? ToUri(string? text) => TryNormalize(text, out Uri? uri) ? uri : null;

    /// <summary>A page address (a referrer): http or https only, typed in full.</summary>
    public static bool IsValidPage(string? text) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>The clipboard's text when it is one download address written in full, else null:
    /// a sentence or a list is not taken for an address.</summary>
    public static string? FromClipboard(string? text)
    {
        string value = text?.Trim() ?? "";
        return value.Contains("://", StringComparison.Ordinal) && TryNormalize(value, out _) ? value : null;
    }

    /// <summary>The user name and password the address carries, unescaped.</summary>
    public static bool TryGetUserInfo(Uri? uri, [NotNullWhen(true)] out string? name, out string password)
    {
        name = null;
        password = "";
        if (uri is null || string.IsNullOrEmpty(uri.UserInfo)) return false;
        string info = uri.UserInfo;
        int colon = info.IndexOf(':');
        name = Uri.UnescapeDataString(colon < 0 ? info : info[..colon]);
        password = colon < 0 ? "" : Uri.UnescapeDataString(info[(colon + 1)..]);
        return true;
    }

    /// <summary>
    /// Takes the "user:pass@" part out of the typed text itself, leaving every other character
    /// as typed; <paramref name="start"/> and <paramref name="length"/> say what was removed, so
    /// the caret can be kept where it was.
    /// </summary>
    public static bool TryRemoveUserInfo(string text, out string cleaned, out int start, out int length)
    {
        cleaned = text;
        start = length = 0;
        int scheme = text.IndexOf("://", StringComparison.Ordinal);
        int from = scheme < 0 ? 0 : scheme + 3;
        int authorityEnd = text.IndexOfAny(['/', '?', '#'], from);
        if (authorityEnd < 0) authorityEnd = text.Length;
        int at = text.LastIndexOf('@', authorityEnd - 1, authorityEnd - from);
        if (at < from) return false;
        start = from;
        length = at - from + 1;
        cleaned = text.Remove(start, length);
        return true;
    }

    public static Uri WithoutUserInfo(Uri uri) => new UriBuilder(uri) { UserName = "", Password = "" }.Uri;

    /// <summary>The address with a sign-in in it, as an FTP server takes it.</summary>
    public static Uri WithUserInfo(Uri uri, string user, string password) =>
        new UriBuilder(uri) { UserName = Uri.EscapeDataString(user), Password = Uri.EscapeDataString(password) }.Uri;

    /// <summary>The address as shown: a password in it becomes "***".</summary>
    public static string MaskPassword(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || !uri.UserInfo.Contains(':')) return url;
        string info = uri.UserInfo;
        string masked = info[..info.IndexOf(':')] + ":***";
        return url.Replace(info + "@", masked + "@", StringComparison.Ordinal);
    }

    /// <summary>
    /// The address a field showing <see cref="MaskPassword"/>'s form stands for: while the field
    /// still shows the same user with "***", the real password from <paramref name="original"/>
    /// goes back in; a field typed anew is taken as it is.
    /// </summary>
    public static string UnmaskPassword(string shown, string original)
    {
        if (string.Equals(shown, MaskPassword(original), StringComparison.Ordinal)) return original;
        if (!Uri.TryCreate(original, UriKind.Absolute, out Uri? source) || !source.UserInfo.Contains(':')) return shown;
        string user = source.UserInfo[..source.UserInfo.IndexOf(':')];
        int at = shown.IndexOf(user + ":***@", StringComparison.Ordinal);
        return at < 0 ? shown : shown.Remove(at, user.Length + 5).Insert(at, source.UserInfo + "@");
    }

    /// <summary>The Authorization header of HTTP basic sign-in.</summary>
    public static string BasicAuthorization(string user, string password) =>
        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));

    /// <summary>A header value as typed, trimmed and without line breaks (which would start a new
    /// header); null when nothing is left.</summary>
    public static string? CleanHeaderValue(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string value = string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim())).Trim();
        return value.Length == 0 ? null : value;
    }
}
