using Pelbezo.Core.Util;

namespace Pelbezo.Tests.Util;

/// <summary>The shared rules the UI texts, file names, secrets and integrity checks rest on.</summary>
public sealed class UtilTests
{
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(1048575, "1 MB")]
    [InlineData(157286400, "150 MB")]
    [InlineData(-5, "0 B")]
    public void Bytes_pick_the_unit_and_precision(long bytes, string expected)
        => Assert.Equal(expected, Format.Bytes(bytes));

    [Fact]
    public void A_language_style_changes_separator_units_and_patterns()
    {
        var style = new NumberStyle(",", ["o", "Ko", "Mo", "Go", "To", "Po"], "{0}/s", "{0} %");

        Assert.Equal("1,5 Ko/s", Format.Speed(1536, style));
        Assert.Equal("99,9 %", Format.Percent(0.99999, style));
        Assert.Equal("1:01:05", Format.Clock(3665));
        Assert.Equal("0:07", Format.Clock(7.9));
    }

    [Theory]
    [InlineData("report?.pdf", "report_.pdf")]
    [InlineData("  name. . ", "name")]
    [InlineData("CON.txt", "_CON.txt")]
    [InlineData("nul", "_nul")]
    [InlineData("???", "download")]
    [InlineData(null, "download")]
    public void Sanitize_makes_names_windows_accepts(string? name, string expected)
        => Assert.Equal(expected, FileNameHelper.Sanitize(name, 200, "download"));

    [Fact]
    public void Sanitize_shortens_and_keeps_the_extension()
    {
        var name = FileNameHelper.Sanitize(new string('a', 300) + ".mp4", 200, "download");

        Assert.Equal(200, name.Length);
        Assert.EndsWith("a.mp4", name);
    }

    [Fact]
    public void A_protected_secret_is_not_plain_and_reads_back()
    {
        var protectedText = SecretProtector.Protect("pässword");

        Assert.DoesNotContain("pässword", protectedText);
        Assert.Equal("pässword", SecretProtector.Unprotect(protectedText));
        Assert.ThrowsAny<Exception>(() => SecretProtector.Unprotect(protectedText[..^4] + "AAAA"));
    }

    [Fact]
    public async Task Checksum_verifies_algo_hex_and_refuses_a_mismatch()
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, "abc");
            const string sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

            Assert.Equal(sha256, await Checksum.ComputeAsync(path, "sha256", null, default));
            Assert.True(await Checksum.VerifyAsync(path, "SHA256:" + sha256.ToUpperInvariant(), null, default));
            Assert.True(await Checksum.VerifyAsync(path, "md5:900150983cd24fb0d6963f7d28e17f72", null, default));
            Assert.False(await Checksum.VerifyAsync(path, "sha1:0000000000000000000000000000000000000000", null, default));
            await Assert.ThrowsAsync<ArgumentException>(() => Checksum.VerifyAsync(path, "crc32:352441c2", null, default));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
