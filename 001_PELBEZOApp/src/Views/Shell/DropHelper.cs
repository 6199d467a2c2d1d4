/*
 * Gathers web links from a drag payload by reading each kind of data it may carry: the browser URL
 * formats, href values in HTML, links in plain text, and the first URL= line of each .url shortcut
 * file. All candidates go into one list, and Normalize then parses them, keeps only http, https
 * and ftp, and drops duplicates. CanAccept only checks which formats are present. A payload can
 * therefore be accepted for a drag and still yield no links when dropped.
 */
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Pelbezo.App.Views.Shell;

/// <summary>
/// Extracts web links from drag payloads: link / text / HTML drags and
/// .url shortcut files.
/// </summary>
public static partial class DropHelper
{
    private const string UrlFormatW = "UniformResourceLocatorW"; // UTF-16 URL
    private const string UrlFormat = "UniformResourceLocator";   // ANSI URL

    public static bool CanAccept(IDataObject? data)
        => data is not null && (
            data.GetDataPresent(UrlFormatW) || data.GetDataPresent(UrlFormat)
            || data.GetDataPresent(DataFormats.UnicodeText) || data.GetDataPresent(DataFormats.Text)
            || data.GetDataPresent(DataFormats.Html) || HasUrlFiles(data));

    public static IReadOnlyList<string> ExtractUrls(IDataObject? data)
    {
        var found = new List<string>();
        if (data is null) return found;

        // The URL-format link is added first, and Normalize keeps the first-seen order, so that
        // link leads the result.
        TryAdd(found, ReadUrlFormat(data));

        if (data.GetDataPresent(DataFormats.Html) && data.GetData(DataFormats.Html) is string html)
            found.AddRange(FromHtml(html));

        // Only one text format is read: ANSI text is used only when Unicode text is absent.
        if (data.GetDataPresent(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string u)
            found.AddRange(FromText(u));
        else if (data.GetDataPresent(DataFormats.Text) && data.GetData(DataFormats.Text) is string t)
            found.AddRange(FromText(t));

        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
        {
            // Dropped files that do not end in .url are ignored.
            foreach (var f in files.Where(f => f.EndsWith(".url", StringComparison.OrdinalIgnoreCase)))
                TryAdd(found, FromInternetShortcut(f));
        }

        return Normalize(found);
    }

    public static IReadOnlyList<string> FromText(string text)
    {
        var list = new List<string>();
        foreach (Match m in UrlRegex().Matches(text))
            TryAdd(list, TrimTrailing(m.Value));
        return list;
    }

    public static IReadOnlyList<string> FromHtml(string html)
    {
        var list = new List<string>();
        foreach (Match m in HrefRegex().Matches(html))
            TryAdd(list, WebUtility.HtmlDecode(m.Groups["u"].Value));
        return list;
    }

    internal static IReadOnlyList<string> Normalize(IEnumerable<string> urls)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var raw in urls)
        {
            if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)) continue;
            if (uri.Scheme is not ("http" or "https" or "ftp")) continue;
            var abs = uri.AbsoluteUri;
            if (seen.Add(abs)) list.Add(abs);
        }
        return list;
    }

    private static string? ReadUrlFormat(IDataObject data)
    {
        try
        {
            if (data.GetDataPresent(UrlFormatW) && data.GetData(UrlFormatW) is MemoryStream wide)
                return Encoding.Unicode.GetString(wide.ToArray()).TrimEnd('\0');
            if (data.GetDataPresent(UrlFormat) && data.GetData(UrlFormat) is MemoryStream ansi)
                return Encoding.Default.GetString(ansi.ToArray()).TrimEnd('\0');
        }
        catch (COMException) { }
        return null;
    }

    private static string? FromInternetShortcut(string path)
    {
        try
        {
            foreach (var line in File.ReadLines(path))
                if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    return line[4..].Trim();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    private static bool HasUrlFiles(IDataObject data)
        => data.GetDataPresent(DataFormats.FileDrop)
           && data.GetData(DataFormats.FileDrop) is string[] files
           && files.Any(f => f.EndsWith(".url", StringComparison.OrdinalIgnoreCase));

    private static void TryAdd(List<string> list, string? candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate)) list.Add(candidate.Trim());
    }

    // Prose may end a bare URL in punctuation ("see https://x.y/abc)."); keep parens balanced.
    private static string TrimTrailing(string url)
    {
        string s = url.TrimEnd('.', ',', ';', ':', '!', '?', '\'', '"', '»', '”');
        if (s.EndsWith(')')
            && s.Count(ch => ch == '(') < s.Count(ch => ch == ')'))
            s = s[..^1];
        return s;
    }

    /// <summary>
    /// A match runs until whitespace, an angle bracket, a quote, a backtick, a brace, a pipe, a
    /// backslash or a caret.
    /// </summary>
    [GeneratedRegex(@"(?:https?|ftp)://[^\s<>""'`{}|\\^]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrlRegex();

    /// <summary>
    /// Group "u" captures only quoted absolute http, https or ftp values, so relative hrefs are
    /// skipped.
    /// </summary>
    [GeneratedRegex("href\\s*=\\s*[\"'](?<u>(?:https?|ftp)://[^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HrefRegex();
}
