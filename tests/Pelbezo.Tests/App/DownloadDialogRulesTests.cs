using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;

namespace Pelbezo.Tests.App;

/// <summary>
/// The rules the download dialogs rest on, where they touch no WPF type: what a typed or pasted address becomes,
/// how a sign-in in an address is moved and hidden, how a checksum is written down, and the progress window's
/// texts (which read as their string keys here, where no string table is loaded).
/// </summary>
public sealed class DownloadDialogRulesTests
{
    [Theory]
    [InlineData("  https://example.com/a.zip ", "https://example.com/a.zip")]
    [InlineData("example.com/files/a.zip", "http://example.com/files/a.zip")]
    [InlineData("ftp://mirror.example.org/pub/a.iso", "ftp://mirror.example.org/pub/a.iso")]
    [InlineData("localhost:8080/a.bin", "http://localhost:8080/a.bin")]
    [InlineData("not an address", null)]
    [InlineData("readme", null)]
    [InlineData("mailto:someone@example.com", null)]
    [InlineData("file:///C:/a.zip", null)]
    public void A_typed_address_becomes_a_download_address_or_is_refused(string typed, string? expected)
    {
        Assert.Equal(expected, DownloadUrl.TryNormalize(typed, out Uri? uri) ? uri.OriginalString : null);
        Assert.Equal(expected is not null, DownloadUrl.IsValid(typed));
        // The clipboard offers only an address written in full.
        Assert.Equal(expected is not null && typed.Contains("://") ? typed.Trim() : null, DownloadUrl.FromClipboard(typed));
    }

    [Fact]
    public void A_sign_in_in_the_address_is_moved_out_hidden_and_put_back()
    {
        const string typed = "ftp://ana:s%3Acret@files.example.org/pub/a.iso?x=1";
        Assert.True(DownloadUrl.TryGetUserInfo(DownloadUrl.ToUri(typed), out string? user, out string password));
        Assert.Equal(("ana", "s:cret"), (user, password));

        Assert.True(DownloadUrl.TryRemoveUserInfo(typed, out string cleaned, out int start, out int length));
        Assert.Equal("ftp://files.example.org/pub/a.iso?x=1", cleaned);
        Assert.Equal("ana:s%3Acret@", typed.Substring(start, length));

        string shown = DownloadUrl.MaskPassword(typed);
        Assert.Equal("ftp://ana:***@files.example.org/pub/a.iso?x=1", shown);
        Assert.Equal(typed, DownloadUrl.UnmaskPassword(shown, typed));
        // An edited path keeps the real password; a new address typed over it does not get it.
        Assert.Equal(typed.Replace("a.iso", "b.iso"), DownloadUrl.UnmaskPassword(shown.Replace("a.iso", "b.iso"), typed));
        Assert.Equal("ftp://other.example.org/b.iso", DownloadUrl.UnmaskPassword("ftp://other.example.org/b.iso", typed));

        Assert.Equal("Basic YW5hOnM6Y3JldA==", DownloadUrl.BasicAuthorization("ana", "s:cret"));
        Assert.Equal("a=1; b=2", DownloadUrl.CleanHeaderValue(" a=1;\r\nb=2 "));
    }

    [Theory]
    [InlineData("SHA256:AC82 C5E7610E4BBD7F1D0017F7390A71734819613AD6900CA4648A0677B3A9D6",
        "sha256:ac82c5e7610e4bbd7f1d0017f7390a71734819613ad6900ca4648a0677b3a9d6")]
    [InlineData("d41d8cd98f00b204e9800998ecf8427e", "md5:d41d8cd98f00b204e9800998ecf8427e")]
    [InlineData("da39a3ee5e6b4b0d3255bfef95601890afd80709", "sha1:da39a3ee5e6b4b0d3255bfef95601890afd80709")]
    [InlineData("sha-1:da39a3ee5e6b4b0d3255bfef95601890afd80709", "sha1:da39a3ee5e6b4b0d3255bfef95601890afd80709")]
    [InlineData("sha256:d41d8cd98f00b204e9800998ecf8427e", null)]
    [InlineData("abc123", null)]
    [InlineData("md5:zz1d8cd98f00b204e9800998ecf8427e", null)]
    public void A_checksum_is_stored_as_algorithm_and_digest(string typed, string? stored) =>
        Assert.Equal(stored, PropertiesViewModel.NormalizeChecksum(typed));

    [Fact]
    public void The_progress_window_texts()
    {
        var fresh = new DownloadItem { Url = "https://example.com/a.zip" };
        Assert.Equal("S.Common.Unknown", DownloadText.Resume(DownloadText.ResumeOf(fresh)));
        fresh.Transfer.TotalBytes = 1000;
        Assert.Equal("S.Common.No", DownloadText.Resume(DownloadText.ResumeOf(fresh)));
        Assert.Equal("S.Common.Yes", DownloadText.Resume(DownloadText.ResumeOf(new DownloadItem { Kind = DownloadKind.Media })));

        Assert.Equal("S.Common.Unknown", DownloadText.Size(-1));
        // Rounded down: a download one byte short never reads 100%.
        Assert.Equal("99%", DownloadText.PlainWholePercent(0.9999));
        Assert.Equal("S.Details.DownloadedValue", DownloadText.Downloaded(999, 1000, 2));

        var failed = new DownloadItem { Status = DownloadStatus.Error, ErrorKind = DownloadErrorKind.NotFound, ErrorMessage = "HTTP 404" };
        Assert.Equal("S.Error.NotFound", DownloadText.ShortError(failed));
        Assert.Equal("S.Error.DiskFull", DownloadText.Error(new DownloadException(DownloadErrorKind.DiskFull, "disk full")));
        Assert.Equal("S.Error.FileAccess", DownloadText.Error(new UnauthorizedAccessException()));

        var queued = new DownloadItem { Status = DownloadStatus.Queued, QueueId = "night" };
        Assert.Equal("S.Detail.WaitingInQueue", DownloadText.Detail(queued, [new QueueDefinition { Id = "night", Name = "Night" }]));
        Assert.Equal("S.Detail.Merging", DownloadText.LocalizeDetail("[Merger] Merging formats into \"a.mp4\""));
        Assert.Null(DownloadText.LocalizeDetail("[download] 12.5% of 10MiB"));
    }
}
