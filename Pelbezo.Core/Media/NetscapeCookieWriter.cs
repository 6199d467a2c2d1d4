using System.Globalization;
using System.Text;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Media;

/// <summary>
/// Writes browser cookies as a Netscape cookies file, the format yt-dlp reads with <c>--cookies</c>. Each
/// use gets its own file in the cookies folder (named after the prefix), deleted when that use is over.
/// </summary>
public static class NetscapeCookieWriter
{
    private const string Header = "# Netscape HTTP Cookie File";

    /// <summary>Writes the cookies to a new file in <paramref name="dir"/> and returns its path.</summary>
    public static string Write(string dir, IReadOnlyList<NetscapeCookie> cookies, string prefix)
    {
        var text = new StringBuilder(Header).Append('\n');
        foreach (var cookie in cookies)
        {
            if (Line(cookie) is { } line) text.Append(line).Append('\n');
        }
        var path = NewPath(dir, prefix);
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Writes the cookies of a raw <c>Cookie</c> header, as sent for <paramref name="uri"/>, to a new file;
    /// null when the header holds no cookie.
    /// </summary>
    public static string? WriteFromCookieHeader(string dir, Uri uri, string cookieHeader, string prefix)
    {
        var cookies = new List<NetscapeCookie>();
        foreach (var part in (cookieHeader ?? "").Split(';'))
        {
            var eq = part.IndexOf('=');
            var name = (eq < 0 ? "" : part[..eq]).Trim();
            if (name.Length == 0) continue;
            cookies.Add(new NetscapeCookie
            {
                Domain = uri.Host,
                Name = name,
                Value = part[(eq + 1)..].Trim(),
                Path = "/",
                Secure = uri.Scheme == Uri.UriSchemeHttps,
            });
        }
        return cookies.Count == 0 ? null : Write(dir, cookies, prefix);
    }

    /// <summary>
    /// A private copy of a cookies file for one download job, so the picker can delete its own file while
    /// the download still runs. Throws IOException or UnauthorizedAccessException when it cannot be copied.
    /// </summary>
    public static string CloneForJob(string source, string dir, string prefix)
    {
        var path = NewPath(dir, prefix);
        File.Copy(source, path);
        return path;
    }

    /// <summary>Deletes a cookies file; a file that is already gone or cannot be deleted now is left (the sweep removes it later).</summary>
    public static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Warn("Could not delete a cookies file", ex);
        }
    }

    /// <summary>
    /// One cookie as a Netscape line: domain, include-subdomains, path, secure, expiry, name, value, tab
    /// separated; HttpOnly cookies carry the "#HttpOnly_" domain prefix. A cookie whose fields would break
    /// the line (tabs or line breaks) is left out.
    /// </summary>
    internal static string? Line(NetscapeCookie cookie)
    {
        string[] fields = [cookie.Domain, cookie.Path, cookie.Name, cookie.Value];
        if (string.IsNullOrWhiteSpace(cookie.Domain) || string.IsNullOrEmpty(cookie.Name)
            || fields.Any(f => f is not null && f.IndexOfAny(['\t', '\r', '\n']) >= 0))
        {
            return null;
        }
        var domain = cookie.Domain.Trim();
        var path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path;
        return string.Join('\t',
            (cookie.HttpOnly ? "#HttpOnly_" : "") + domain,
            domain.StartsWith('.') ? "TRUE" : "FALSE",
            path,
            cookie.Secure ? "TRUE" : "FALSE",
            Math.Max(0, cookie.Expires).ToString(CultureInfo.InvariantCulture),
            cookie.Name,
            cookie.Value ?? "");
    }

    private static string NewPath(string dir, string prefix)
    {
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"cookies-{prefix}-{Guid.NewGuid():N}.txt");
    }
}
