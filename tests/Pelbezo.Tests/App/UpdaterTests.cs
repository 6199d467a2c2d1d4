using System.Security.Cryptography;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>
/// The update download as AppRuntime builds it (Updater over the core's download engine): an installer is fetched
/// over https only, and a file whose SHA-256 does not match the manifest is never handed to Setup. The server the
/// test starts speaks plain http on 127.0.0.1, so an https fetch from it fails at the handshake.
/// </summary>
public sealed class UpdaterTests : IAsyncLifetime
{
    /// <summary>
    /// Only these bytes' SHA-256 matters. The manifest hash is taken from them.
    /// </summary>
    private static readonly byte[] Installer = "MZ installer bytes"u8.ToArray();

    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "pelbezo-update-" + Guid.NewGuid().ToString("N"));
    private readonly LocalHttpServer _server = new();
    private CoreServices _core = null!;

    private string UpdateDir => Path.Combine(_dataDir, "update");

    public async Task InitializeAsync()
    {
        _core = await CoreServices.CreateAsync(new AppPaths(_dataDir));
        // No retries, so the handshake failure ends the download at once.
        _core.Settings.Current.Connection.RetryCount = 0;
        _server.Map("PELBEZO-Setup-2.0.0.exe", Installer);
    }

    [Theory]
    // http is refused before anything is asked of the server.
    [InlineData("http", null, "InvalidManifest", false)]
    // A finished copy that matches the manifest is used again without a download.
    [InlineData("https", "match", null, true)]
    // A copy that does not match is thrown away, and the fresh download fails here at the handshake.
    [InlineData("https", "other", "Network", true)]
    public async Task The_installer_is_fetched_over_https_and_handed_on_only_when_its_sha256_matches(
        string scheme, string? earlierCopy, string? failure, bool verified)
    {
        // Running as 1.0.0 against a 2.0.0 manifest.
        var updater = new Updater(_core.Engine, new Uri(_server.BaseUrl + "latest.json"), "1.0.0", UpdateDir,
            new InstallerLauncher(Environment.ProcessId));
        var manifest = new UpdateManifest
        {
            Version = AppVersion.TryParse("2.0.0", out var v) ? v : default,
            Url = new Uri(_server.BaseUrl.Replace("http:", scheme + ":") + "PELBEZO-Setup-2.0.0.exe"),
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer)),
        };
        string copy = Path.Combine(UpdateDir, "PELBEZO-Setup-2.0.0.exe");
        if (earlierCopy is not null)
        {
            Directory.CreateDirectory(UpdateDir);
            File.WriteAllBytes(copy, earlierCopy == "match" ? Installer : "tampered"u8.ToArray());
        }
        // Set by the callback when verification starts. In the http row it stays false.
        bool verifying = false;

        var run = updater.DownloadInstallerAsync(manifest, new Progress<UpdateProgress>(), () => verifying = true, CancellationToken.None);

        if (failure is null)
        {
            Assert.Equal(copy, await run);
            Assert.Equal(Installer, File.ReadAllBytes(copy));
        }
        else
        {
            var ex = await Assert.ThrowsAsync<UpdateException>(() => run);
            Assert.Equal(failure, ex.Failure.ToString());
            // A failed run leaves no copy, tampered or partial.
            Assert.False(File.Exists(copy));
        }
        Assert.Equal(verified, verifying);
        // No request ever reaches the server. http is refused first, a matching copy is reused,
        // and https fails before any request is made.
        Assert.Empty(_server.Requests);
    }

    /// <summary>The daily look BackgroundServices takes: a check is due a day after the last one app-state.json
    /// records (or at once when none is, or the clock went back), and only while "Check for updates" is on.</summary>
    [Theory]
    [InlineData(true, null, true)]
    [InlineData(true, -2.0, false)]
    [InlineData(true, -25.0, true)]
    [InlineData(true, 3.0, true)]
    [InlineData(false, null, false)]
    public async Task The_background_update_check_runs_once_a_day_while_it_is_on(bool on, double? lastCheckOffsetHours, bool runs)
    {
        var clock = new Microsoft.Extensions.Time.Testing.FakeTimeProvider(new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero));
        var store = new AppStateStore(_dataDir);
        // -2 h is not yet due and -25 h is. +3 h lies in the future, meaning the clock went back,
        // so it is due too.
        if (lastCheckOffsetHours is { } hours)
            store.Update(s => s.LastUpdateCheck = clock.GetUtcNow().UtcDateTime.AddHours(hours));
        _core.Settings.Current.General.CheckForUpdates = on;
        // Off, so the update check is the only thing counted.
        _core.Settings.Current.Media.AutoUpdateYtDlp = false;
        var checks = 0;
        await using var background = new BackgroundServices(_core.Settings, store,
            () => { checks++; return Task.CompletedTask; }, _ => Task.CompletedTask, clock);

        await background.RunDueAsync(CancellationToken.None);

        Assert.Equal(runs ? 1 : 0, checks);
    }

    public async Task DisposeAsync()
    {
        await _core.DisposeAsync();
        _server.Dispose();
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }
}
