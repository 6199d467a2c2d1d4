/*
 * Runs the components manager against a local file server that serves a yt-dlp executable and a
 * SHA2-256SUMS list under a release-style path. Serve swaps both files between steps, so one test
 * can install, update to a build that prints another version, and roll back. The manager checks
 * the download against the list line for yt-dlp.exe. The expected version comes from running the
 * system yt-dlp. Other tests cover a checksum mismatch, which must keep the installed file, and a
 * missing list, which must leave nothing installed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Media;

/// <summary>
/// The components manager against a local server laid out like the catalog's release addresses. The
/// component served is Debian's real yt-dlp, so "installed" means it runs and reports its version.
/// </summary>
public sealed class ComponentManagerTests : IDisposable
{
    /// <summary>
    /// Relative to the server's base URL; the nightly-builds part is why the installed channel is
    /// expected to read "nightly".
    /// </summary>
    private const string Release = "yt-dlp/yt-dlp-nightly-builds/releases/latest/download/";
    /// <summary>
    /// A shell script that only prints a fixed version string, so the update's reported version can
    /// be checked without a second real binary.
    /// </summary>
    private static readonly byte[] NewerYtDlp = Encoding.ASCII.GetBytes("#!/bin/sh\necho 2099.01.01\n");

    /// <summary>
    /// A unique folder per test instance keeps installs from different tests apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelbezo-components-" + Guid.NewGuid().ToString("N"));
    private readonly RangeFileServer _server = new();
    private readonly AppPaths _paths;
    private readonly ComponentManager _manager;
    /// <summary>
    /// The test needs yt-dlp at this path on the machine that runs it.
    /// </summary>
    private readonly byte[] _ytDlp = File.ReadAllBytes("/usr/bin/yt-dlp");

    public ComponentManagerTests()
    {
        _paths = new AppPaths(_dir);
        // The base URI sends the manager's release downloads to the local server.
        _manager = new ComponentManager(_paths, new SettingsService(_paths), new Uri(_server.BaseUrl));
    }

    [Fact]
    public async Task InstallsYtDlpWithItsVersionThenUpdatesAndRollsBack()
    {
        Serve(_ytDlp, Sha(_ytDlp));
        var stages = new List<string>();
        var changed = new List<ComponentStatus>();
        _manager.StatusChanged += changed.Add;

        await _manager.EnsureAsync(ComponentKind.YtDlp, new SyncProgress<ComponentProgress>(p => stages.Add(p.Stage)), CancellationToken.None);

        var status = _manager.GetStatus(ComponentKind.YtDlp);
        Assert.True(status.Installed);
        Assert.Equal(InstalledVersion(), status.Version);
        Assert.StartsWith(_paths.ComponentsDir, status.Path);
        Assert.Equal("nightly", _manager.InstalledYtDlpChannel);
        // Distinct is applied because a stage may be reported many times while it runs.
        Assert.Equal(["download", "extract", "verify"], stages.Distinct());
        Assert.Contains(changed, s => s.Kind == ComponentKind.YtDlp && s.Installed);

        // The same file is still being served, so the update returns null rather than a version.
        Assert.Null(await _manager.UpdateYtDlpAsync(null, CancellationToken.None));

        Serve(NewerYtDlp, Sha(NewerYtDlp));
        Assert.Equal("2099.01.01", await _manager.UpdateYtDlpAsync(null, CancellationToken.None));
        Assert.Equal("2099.01.01", _manager.GetStatus(ComponentKind.YtDlp).Version);

        // Rollback brings back the binary the update replaced, and its version is again the system
        // yt-dlp's.
        Assert.True(await _manager.RollbackYtDlpAsync(CancellationToken.None));
        Assert.Equal(InstalledVersion(), _manager.GetStatus(ComponentKind.YtDlp).Version);
    }

    [Fact]
    public async Task ADownloadThatFailsItsChecksumIsRefusedAndTheInstalledOneKept()
    {
        Serve(_ytDlp, Sha(_ytDlp));
        await _manager.EnsureAsync(ComponentKind.YtDlp, null, CancellationToken.None);
        var installed = _manager.GetPath(ComponentKind.YtDlp)!;

        // The list names the newer build, the file served is something else.
        Serve([.. NewerYtDlp, .. "tampered"u8.ToArray()], Sha(NewerYtDlp));
        // The list holds the hash of NewerYtDlp, but the served bytes have extra text appended, so
        // the hashes differ and the update throws with the Verification kind.
        var ex = await Assert.ThrowsAsync<DownloadException>(() => _manager.UpdateYtDlpAsync(null, CancellationToken.None));

        Assert.Equal(DownloadErrorKind.Verification, ex.Kind);
        var status = _manager.GetStatus(ComponentKind.YtDlp);
        Assert.Equal((installed, InstalledVersion()), (status.Path, status.Version));
        Assert.Equal(_ytDlp, File.ReadAllBytes(installed));
        // The refused update installed nothing, so rollback has nothing to return to and reports
        // false.
        Assert.False(await _manager.RollbackYtDlpAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AMissingChecksumListLeavesTheComponentUninstalled()
    {
        // Only the executable is served; without the SHA2-256SUMS list the install fails as
        // NotFound.
        _server.Serve(Release + "yt-dlp.exe", _ytDlp);

        var ex = await Assert.ThrowsAsync<DownloadException>(() => _manager.EnsureAsync(ComponentKind.YtDlp, null, CancellationToken.None));

        Assert.Equal(DownloadErrorKind.NotFound, ex.Kind);
        Assert.Null(_manager.GetPath(ComponentKind.YtDlp));
    }

    private void Serve(byte[] file, string sha)
    {
        _server.Serve(Release + "yt-dlp.exe", file);
        // The first line is a decoy for the name "yt-dlp" with a different hash, so the manager
        // has to match the "yt-dlp.exe" entry exactly. Hash and name are separated by two spaces,
        // as in sha256sum output.
        _server.Serve(Release + "SHA2-256SUMS", Encoding.ASCII.GetBytes($"{Sha([1])}  yt-dlp\n{sha}  yt-dlp.exe\n"));
    }

    /// <summary>
    /// Lower-case hex, the same form the checksum list uses.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static string InstalledVersion()
    {
        using var process = Process.Start(new ProcessStartInfo("/usr/bin/yt-dlp", "--version") { RedirectStandardOutput = true })!;
        var version = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return version;
    }

    public void Dispose()
    {
        // The manager is disposed before its folder is deleted.
        _manager.Dispose();
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}
