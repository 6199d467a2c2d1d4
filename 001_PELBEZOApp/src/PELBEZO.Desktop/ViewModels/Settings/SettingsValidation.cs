/*
 * Parses and checks settings text typed by the user. SplitList breaks free-form lists into tokens
 * and drops case-insensitive duplicates. ParseExtensions and ParseLanguageCodes build on it: each
 * returns the accepted entries and passes the rejected raw tokens back through an out list. The
 * remaining methods each check a single entry (host pattern, proxy bypass entry, proxy host or
 * absolute folder path). They return false on blank or malformed input instead of throwing.
 */
namespace Pelbezo.App.ViewModels.Settings;

using System.IO;
using System.Text.RegularExpressions;

public static partial class SettingsValidation
{
    /// <summary>
    /// Spaces, commas, semicolons, tabs and line breaks all count as separators, so "mp4, mkv;avi"
    /// yields three tokens.
    /// </summary>
    private static readonly char[] ListSeparators = [' ', ',', ';', '\t', '\r', '\n'];

    // distinct, so repeated entries do not create duplicate rules
    public static List<string> SplitList(string? text)
        => [.. (text ?? "").Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase)];

    public static List<string> ParseExtensions(string? text, out List<string> invalid)
    {
        invalid = [];
        var good = new List<string>();
        foreach (var raw in SplitList(text))
        {
            // Each token becomes a bare lowercase extension, so ".MP4" gives "mp4". A "*." prefix
            // removes exactly those two characters, so "*.*mp4" gives "*mp4", which then fails the
            // pattern.
            var e = raw.TrimStart('.', '*').ToLowerInvariant();
            if (raw.StartsWith("*.", StringComparison.Ordinal))
                e = raw[2..].ToLowerInvariant();
            if (ExtensionRegex().IsMatch(e))
            {
                // The Distinct in SplitList compares raw tokens, so ".mp4" and "mp4" both get
                // through it; this check merges them once they are normalized.
                if (!good.Contains(e))
                    good.Add(e);
            }
            else
                invalid.Add(raw);
        }
        return good;
    }

    public static string JoinExtensions(IEnumerable<string> extensions) => string.Join(' ', extensions ?? []);

    public static bool IsHostPattern(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return false;
        var t = entry.Trim().ToLowerInvariant();
        if (t.StartsWith("*.", StringComparison.Ordinal))
            t = t[2..];
        // The name must be 1 to 253 characters long, and "*.example.com" is checked as
        // "example.com".
        return t.Length is > 0 and <= 253 && Uri.CheckHostName(t) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
    }

    public static bool IsBypassEntry(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return false;
        var t = entry.Trim();
        if (t.Equals("<local>", StringComparison.OrdinalIgnoreCase) || IsHostPattern(t))
            return true;
        // Matches one to four dot-separated parts, each one to three digits or "*", such as
        // "192.168.*".
        return WildcardAddressRegex().IsMatch(t);
    }

    // static proxy host: well-formed hostname or IP literal; strips brackets
    public static bool IsProxyHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        var t = host.Trim();
        // "[::1]" becomes "::1", so CheckHostName recognises it as an IPv6 literal.
        if (t.StartsWith('[') && t.EndsWith(']'))
            t = t[1..^1];
        return Uri.CheckHostName(t) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
    }

    public static bool IsFolderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var t = path.Trim();
        if (t.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(t))
            return false;
        var root = Path.GetPathRoot(t)!; // qualified path is rooted
        // The search starts after the root, so the drive colon in "C:\" is allowed while "C:\a:b"
        // is rejected.
        if (t[root.Length..].IndexOfAny(['*', '?', '"', '<', '>', '|', ':']) >= 0)
            return false;
        try
        {
            // GetFullPath to catch segment names [Path.GetInvalidPathChars] cannot
            Path.GetFullPath(t);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public static List<string> ParseLanguageCodes(string? text, out List<string> invalid)
    {
        invalid = [];
        var good = new List<string>();
        foreach (var raw in SplitList(text))
        {
            if (LanguageCodeRegex().IsMatch(raw))
                good.Add(raw);
            else
                invalid.Add(raw);
        }
        return good;
    }

    /// <summary>
    /// Accepts one to sixteen characters starting with a letter or digit, optionally followed by a
    /// trailing "*".
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_\-]{0,15}\*?$")]
    private static partial Regex ExtensionRegex();

    [GeneratedRegex(@"^(\d{1,3}|\*)(\.(\d{1,3}|\*)){0,3}$")]
    private static partial Regex WildcardAddressRegex();

    /// <summary>
    /// Accepts two or three letters, optional subtags of two to eight characters and an optional
    /// ".*" suffix, or the literal "all". Matching tokens are kept exactly as typed.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z]{2,3}([-_][A-Za-z0-9]{2,8})*(\.\*)?|all)$")]
    private static partial Regex LanguageCodeRegex();
}
