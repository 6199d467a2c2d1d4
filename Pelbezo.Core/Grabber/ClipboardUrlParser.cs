using System.Text.RegularExpressions;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Grabber;

/// <summary>
/// Finds the web addresses in a line of copied text: a bare address, one inside a sentence, in quotes, in
/// angle brackets or in Markdown link syntax. Punctuation that ends the sentence is not part of the address.
/// </summary>
public static partial class ClipboardUrlParser
{
    /// <summary>Every http, https or ftp address in <paramref name="line"/>, in order, each once.</summary>
    public static IReadOnlyList<string> Extract(string line)
    {
        var found = new List<string>();
        if (string.IsNullOrWhiteSpace(line)) return found;
        foreach (Match match in UrlRegex().Matches(line))
        {
            var url = Trim(match.Value);
            if (WebAddresses.TryParse(url, out _) && !found.Contains(url, StringComparer.Ordinal))
                found.Add(url);
        }
        return found;
    }

    /// <summary>Drops what a sentence puts after an address, keeping a closing bracket the address itself opened.</summary>
    private static string Trim(string url)
    {
        while (url.Length > 0)
        {
            var last = url[^1];
            if (last is '.' or ',' or ';' or ':' or '!' or '?' or '\'' or '"' or '*')
                url = url[..^1];
            else if (last == ')' && url.Count(c => c == '(') < url.Count(c => c == ')'))
                url = url[..^1];
            else if (last == ']' && url.Count(c => c == '[') < url.Count(c => c == ']'))
                url = url[..^1];
            else break;
        }
        return url;
    }

    [GeneratedRegex(@"(?:https?|ftp)://[^\s<>""'`{}|\\^]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrlRegex();
}
