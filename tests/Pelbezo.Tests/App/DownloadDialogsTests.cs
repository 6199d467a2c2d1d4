/*
 * Completes a real download from the local range server, then drives MoveRenameViewModel and
 * PropertiesViewModel against it. Both view models go through the app's services object built by
 * reflection over this test's core. The tests then check the download manager's record and the
 * file on disk. Services() makes a new instance on each call, and FinishedAsync supplies the
 * completed item that the move and properties tests act on.
 */
using System.Reflection;
using System.Security.Cryptography;
using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Tests.Downloads;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>
/// The download dialogs' view models over the services the app hands them (AppDownloadsServices on a real
/// CoreServices), on a finished download: move/rename and properties with the checksum check.
/// </summary>
public sealed class DownloadDialogsTests : DownloadTestBase
{
    /// <summary>
    /// Seed 7 fixes the 64 KiB body, so the same bytes are served, compared against the moved file
    /// and hashed for the checksum case.
    /// </summary>
    private readonly byte[] _body = RangeFileServer.RandomBytes(64 * 1024, seed: 7);

    /// <summary>The app's own services over this test's core; its constructor is private, as the app builds one.</summary>
    private IDownloadsServices Services() => (IDownloadsServices)Activator.CreateInstance(typeof(AppDownloadsServices),
        BindingFlags.Instance | BindingFlags.NonPublic, null, [Core], null)!;

    /// <summary>
    /// Waits for the download to end and asserts Completed, so later steps never act on a failed or
    /// partial file.
    /// </summary>
    private async Task<DownloadItem> FinishedAsync()
    {
        Server.Serve("report.bin", _body);
        var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("report.bin") }, start: true);
        var done = await WaitForEndAsync(Core, item.Id);
        Assert.Equal(DownloadStatus.Completed, done.Status);
        return done;
    }

    [Fact]
    public async Task A_finished_download_is_moved_to_another_folder_under_a_new_name()
    {
        var item = await FinishedAsync();
        // The path is captured before ApplyAsync, so the old location can be checked for absence
        // afterwards.
        var oldPath = item.FullPath;
        var folder = Path.Combine(DataDir, "elsewhere");
        var vm = new MoveRenameViewModel(Services(), item) { Folder = folder, FileName = "renamed.bin" };

        await vm.ApplyAsync();

        // A null ErrorTitle means the view model reported no failure while moving.
        Assert.Null(vm.ErrorTitle);
        var moved = Core.Downloads.Find(item.Id)!;
        Assert.Equal(Path.Combine(folder, "renamed.bin"), moved.FullPath);
        Assert.Equal(_body, File.ReadAllBytes(moved.FullPath));
        Assert.False(File.Exists(oldPath));
    }

    [Fact]
    public async Task Move_rename_still_offers_the_default_folder_after_downloads_to_many_other_folders()
    {
        DownloadItem item = null!;
        // Ten never-started downloads, each saved to its own new folder, crowd the folder history.
        // The asserts require that the default save folder is still offered, alongside the newest
        // folder, recent9.
        for (var i = 0; i < 10; i++)
        {
            var folder = Directory.CreateDirectory(Path.Combine(DataDir, "recent" + i)).FullName;
            item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url($"f{i}.bin"), SaveDirectory = folder }, start: false);
        }
        var vm = new MoveRenameViewModel(Services(), item);

        // Recent folders fill in asynchronously, so the task must finish before RecentFolders is
        // read.
        await vm.RecentFoldersTask;

        Assert.Contains(SaveDir, vm.RecentFolders);
        Assert.Contains(Path.Combine(DataDir, "recent9"), vm.RecentFolders);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Properties_store_the_description_and_checksum_and_verify_the_file_against_it(bool rightDigest)
    {
        var item = await FinishedAsync();
        // The right case hashes the served body, while the wrong case hashes three unrelated
        // bytes, so verification must report a mismatch.
        var digest = Convert.ToHexStringLower(SHA256.HashData(rightDigest ? _body : [1, 2, 3]));
        // The checksum is entered in upper case, and the assertion below expects it stored in
        // lower case with a "sha256:" prefix.
        using var vm = new PropertiesViewModel(Services(), item) { Description = "Q3 report", Checksum = digest.ToUpperInvariant() };

        Assert.True(vm.TryApply());
        // ChecksumMatches is read only after the verify command has completed.
        await vm.VerifyCommand.ExecuteAsync();

        var saved = Core.Downloads.Find(item.Id)!;
        Assert.Equal(("Q3 report", "sha256:" + digest), (saved.Description, saved.ExpectedChecksum));
        Assert.Equal(rightDigest, vm.ChecksumMatches);
    }
}
