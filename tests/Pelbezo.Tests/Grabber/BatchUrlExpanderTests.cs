/*
 * Checks that a bracketed range pattern expands into web addresses in a fixed order, that Count
 * agrees with the number Expand yields, and that malformed patterns are refused with
 * BatchPatternException messages. It also checks that ClipboardUrlParser pulls only
 * scheme-qualified addresses out of free text.
 */
using Pelbezo.Core.Grabber;

namespace Pelbezo.Tests.Grabber;

public sealed class BatchUrlExpanderTests
{
    /// <summary>
    /// A range keeps the width of its written bounds. "[08-10]" gives 08, 09, 10, and "[1-010:4]"
    /// pads to three digits, stepping 1, 5, 9 and stopping before 13. Letters may count down, and
    /// with two ranges the left one varies slowest.
    /// </summary>
    [Theory]
    [InlineData("http://h/file[1-3].bin", "http://h/file1.bin http://h/file2.bin http://h/file3.bin")]
    [InlineData("http://h/f[08-10].zip", "http://h/f08.zip http://h/f09.zip http://h/f10.zip")]
    [InlineData("http://h/f[1-010:4]", "http://h/f001 http://h/f005 http://h/f009")]
    [InlineData("http://h/[c-a].txt", "http://h/c.txt http://h/b.txt http://h/a.txt")]
    [InlineData("http://h/[A-E:2]", "http://h/A http://h/C http://h/E")]
    [InlineData("http://h/s[1-2]/e[a-b]", "http://h/s1/ea http://h/s1/eb http://h/s2/ea http://h/s2/eb")]
    [InlineData("http://h/plain.zip", "http://h/plain.zip")]
    public void Patterns_expand_in_order(string pattern, string expected)
    {
        Assert.Equal(expected.Split(' '), BatchUrlExpander.Expand(pattern, 10000));
        // Count must match the length of the expanded list for every pattern, so the two cannot
        // drift apart.
        Assert.Equal(expected.Split(' ').Length, BatchUrlExpander.Count(pattern));
    }

    /// <summary>
    /// Four ranges of a million values each come to 10^24 addresses, so they are refused as "too
    /// large" just as one oversized bound is.
    /// </summary>
    [Theory]
    [InlineData("http://h/file[3-1", "Missing ']'")]
    [InlineData("http://h/file3-1].zip", "Unexpected ']'")]
    [InlineData("http://h/[a-Z]", "mixes upper and lower case")]
    [InlineData("http://h/[1-9:0]", "The step in")]
    [InlineData("http://h/[1-99999999999999999999]", "too large")]
    [InlineData("http://h/[1-1000000][1-1000000][1-1000000][1-1000000]", "too large")]
    [InlineData("http://h/[1-b]", "is not valid")]
    [InlineData("file[1-3].bin", "does not produce valid web addresses")]
    public void Bad_patterns_are_refused_with_the_parsers_message(string pattern, string message)
    {
        var error = Assert.Throws<BatchPatternException>(() => BatchUrlExpander.Expand(pattern, 10000));
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData("see https://a.example/x.zip, and (http://b.example/y_(1).pdf).", "https://a.example/x.zip http://b.example/y_(1).pdf")]
    [InlineData("<https://a.example/q?x=1&y=2> \"ftp://f.example/z\"", "https://a.example/q?x=1&y=2 ftp://f.example/z")]
    [InlineData("[link](https://a.example/doc.pdf) https://a.example/doc.pdf", "https://a.example/doc.pdf")]
    [InlineData("no address here: www.example.com or mailto:x@y.z", "")]
    public void Copied_text_yields_its_web_addresses(string line, string expected)
    {
        Assert.Equal(expected.Split(' ', StringSplitOptions.RemoveEmptyEntries), ClipboardUrlParser.Extract(line));
    }
}
