using System.Globalization;
using System.Text;

namespace Pelbezo.Core.Grabber;

/// <summary>
/// Expands a batch pattern into the addresses it stands for. Each bracketed range is a run of numbers or
/// letters: <c>[1-20]</c>, <c>[01-20]</c> (zero-padded to the written width), <c>[a-z]</c>, with an optional
/// step <c>[0-100:10]</c>; a range may run downwards. Several ranges multiply. The messages of
/// <see cref="BatchPatternException"/> are English and their openings fixed, because the batch dialog
/// recognises them to say the same in the user's language.
/// </summary>
public static class BatchUrlExpander
{
    /// <summary>How many addresses <paramref name="pattern"/> stands for, without making them.</summary>
    public static long Count(string pattern)
    {
        long count = 1;
        foreach (var range in Parse(pattern).OfType<Range>())
        {
            try { count = checked(count * range.Count); }
            catch (OverflowException) { throw new BatchPatternException("The pattern is too large: it stands for too many addresses."); }
        }
        return count;
    }

    /// <summary>Every address <paramref name="pattern"/> stands for, in order; at most <paramref name="max"/> of them.</summary>
    public static IReadOnlyList<string> Expand(string pattern, int max)
    {
        var parts = Parse(pattern);
        var count = Count(pattern);
        if (count > max)
            throw new BatchPatternException($"The pattern is too large: it stands for {count} addresses, more than {max}.");

        var urls = new List<string>((int)count);
        var text = new StringBuilder();
        Build(parts, 0, text, urls);
        foreach (var url in urls)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "ftp"))
                throw new BatchPatternException($"The pattern does not produce valid web addresses: {url}");
        }
        return urls;
    }

    private static void Build(IReadOnlyList<object> parts, int index, StringBuilder text, List<string> urls)
    {
        if (index == parts.Count)
        {
            urls.Add(text.ToString());
            return;
        }
        var length = text.Length;
        if (parts[index] is string literal)
        {
            text.Append(literal);
            Build(parts, index + 1, text, urls);
        }
        else
        {
            var range = (Range)parts[index];
            for (long i = 0; i < range.Count; i++)
            {
                text.Append(range.ValueAt(i));
                Build(parts, index + 1, text, urls);
                text.Length = length;
            }
        }
        text.Length = length;
    }

    /// <summary>The pattern as literal text and ranges, in order.</summary>
    private static List<object> Parse(string pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        var parts = new List<object>();
        var literal = new StringBuilder();
        var text = pattern.Trim();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == ']') throw new BatchPatternException($"Unexpected ']' at position {i + 1}.");
            if (c != '[')
            {
                literal.Append(c);
                continue;
            }
            var close = text.IndexOf(']', i + 1);
            if (close < 0) throw new BatchPatternException($"Missing ']' for the '[' at position {i + 1}.");
            if (literal.Length > 0)
            {
                parts.Add(literal.ToString());
                literal.Clear();
            }
            parts.Add(Range.Parse(text[(i + 1)..close]));
            i = close;
        }
        if (literal.Length > 0) parts.Add(literal.ToString());
        return parts;
    }

    /// <summary>One bracketed range: <see cref="Count"/> values from <c>From</c> by <c>Step</c>, towards <c>To</c>.</summary>
    private sealed class Range
    {
        private long _from, _step;
        private int _width;
        private bool _letters;

        public long Count { get; private set; }

        public string ValueAt(long index)
        {
            var value = _from + index * _step;
            return _letters
                ? ((char)value).ToString()
                : value.ToString(CultureInfo.InvariantCulture).PadLeft(_width, '0');
        }

        public static Range Parse(string body)
        {
            var invalid = new BatchPatternException(
                $"The range [{body}] is not valid: write it as [1-10], [01-20], [a-z] or [0-100:10].");
            var spec = body.Trim();
            long step = 1;
            var colon = spec.IndexOf(':');
            if (colon >= 0)
            {
                var stepText = spec[(colon + 1)..].Trim();
                if (!long.TryParse(stepText, NumberStyles.None, CultureInfo.InvariantCulture, out step) || step <= 0)
                    throw new BatchPatternException($"The step in [{body}] must be a whole number above zero.");
                spec = spec[..colon].Trim();
            }

            var dash = spec.IndexOf('-');
            if (dash <= 0) throw invalid;
            var from = spec[..dash].Trim();
            var to = spec[(dash + 1)..].Trim();
            if (from.Length == 0 || to.Length == 0) throw invalid;

            var range = new Range();
            long first, last;
            if (from.Length == 1 && to.Length == 1 && char.IsAsciiLetter(from[0]) && char.IsAsciiLetter(to[0]))
            {
                if (char.IsUpper(from[0]) != char.IsUpper(to[0]))
                    throw new BatchPatternException($"The range [{body}] mixes upper and lower case.");
                range._letters = true;
                first = from[0];
                last = to[0];
            }
            else if (from.All(char.IsAsciiDigit) && to.All(char.IsAsciiDigit))
            {
                if (!long.TryParse(from, NumberStyles.None, CultureInfo.InvariantCulture, out first) ||
                    !long.TryParse(to, NumberStyles.None, CultureInfo.InvariantCulture, out last) ||
                    from.Length > 15 || to.Length > 15)
                    throw new BatchPatternException($"A number in [{body}] is too large.");
                // A leading zero on either end asks for every number at the written width: [01-20] → 01 … 20.
                if ((from.Length > 1 && from[0] == '0') || (to.Length > 1 && to[0] == '0'))
                    range._width = Math.Max(from.Length, to.Length);
            }
            else throw invalid;

            range._from = first;
            range._step = last >= first ? step : -step;
            range.Count = Math.Abs(last - first) / step + 1;
            return range;
        }
    }
}
