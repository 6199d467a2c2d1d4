/*
 * Covers the single-instance handoff over a named pipe and the writing and removal of browser
 * native-host manifests. It also covers the first-run sync that turns off start-with-Windows and
 * repairs the host registration. Each test instance gets its own temporary folder, removed in
 * Dispose, so manifests and settings never touch the real data folder.
 */
using System.Text.Json.Nodes;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Integration;

public sealed class InstanceAndRegistrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-integration-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task A_second_instance_hands_its_arguments_to_the_first_after_it_finishes_starting()
    {
        // A fresh pipe name per run keeps concurrent test runs from reaching each other's server.
        var pipe = "PELBEZO.Test." + Guid.NewGuid().ToString("N");
        var requests = new List<(string Type, AppCommandLine Line)>();
        // The handler can run on several connections at once, hence the lock. It parses each
        // request's arguments and refuses only the first one with "starting".
        var server = new IpcServer(pipe, (request, _, _) =>
        {
            lock (requests)
            {
                requests.Add((request.Type, AppCommandLine.Parse(IntegrationRequests.GetArgs(request.Data))));
                // The first request arrives while the first instance is still starting.
                return Task.FromResult(requests.Count == 1
                    ? IpcResponse.Failure(request.Id, "starting")
                    : IpcResponse.Success(request.Id, new JsonObject()));
            }
        });
        server.Start();
        try
        {
            // This start sends an "args" request that is refused, yet it returns a non-null
            // handle.
            var first = await SingleInstance.StartAsync(pipe, pipe, []);
            Assert.NotNull(first);

            // Later starts while that handle is held hand off and return null. One with arguments
            // sends "args", and one with none sends "show".
            Assert.Null(await SingleInstance.StartAsync(pipe, pipe, ["/d", "https://a.example/f.zip", "/q"]));
            Assert.Null(await SingleInstance.StartAsync(pipe, pipe, []));

            Assert.Equal(["args", "args", "show"], requests.Select(r => r.Type));
            var download = Assert.Single(requests[1].Line.Downloads);
            Assert.Equal("https://a.example/f.zip", download.Url);
            Assert.True(download.QuitWhenDone);
            Assert.True(requests[2].Line.IsEmpty);

            // Once the first has gone, the next run is the first.
            first.Dispose();
            // After disposal the next start gets a handle without sending anything, since the
            // request count stays at three.
            using var next = await SingleInstance.StartAsync(pipe, pipe, ["--tray"]);
            Assert.NotNull(next);
            Assert.Equal(3, requests.Count);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    [Fact]
    public void Register_host_writes_the_manifests_with_the_allowed_origins_and_unregister_removes_them()
    {
        var paths = new AppPaths(Path.Combine(_dir, "data"));
        var exeDir = Path.Combine(_dir, "app");
        var registration = new BrowserRegistration(paths);

        // Run(true, ...) registers and returns 0 as its exit code; Run(false, ...) below
        // unregisters.
        Assert.Equal(0, HostRegistrationCommand.Run(true, paths, exeDir));

        var chromium = JsonNode.Parse(File.ReadAllText(registration.ChromiumManifest))!;
        var firefox = JsonNode.Parse(File.ReadAllText(registration.FirefoxManifest))!;
        var host = Path.Combine(exeDir, "PELBEZO.NativeHost.exe");
        Assert.Equal((BrowserRegistration.HostName, host, "stdio"),
            ((string)chromium["name"]!, (string)chromium["path"]!, (string)chromium["type"]!));
        Assert.Equal(host, (string)firefox["path"]!);
        // The Chromium and Firefox manifests split the allowed identities between
        // "allowed_origins" and "allowed_extensions". Their union, sorted, must equal
        // NativeHostOrigin.AllowedOrigins.
        var origins = chromium["allowed_origins"]!.AsArray().Select(n => (string)n!)
            .Concat(firefox["allowed_extensions"]!.AsArray().Select(n => (string)n!));
        Assert.Equal(NativeHostOrigin.AllowedOrigins.Order(), origins.Order());
        Assert.All(origins, o => Assert.True(NativeHostOrigin.IsAllowed(o)));
        Assert.True(registration.IsRegistered(exeDir));
        // EnsureRegistered reports false when the manifests already point at this folder. After
        // removal it rewrites them and reports true.
        Assert.False(registration.EnsureRegistered(exeDir));
        // Moved to another folder: the manifests are stale and are repaired.
        Assert.False(registration.IsRegistered(Path.Combine(_dir, "moved")));

        Assert.Equal(0, HostRegistrationCommand.Run(false, paths, exeDir));
        Assert.False(File.Exists(registration.ChromiumManifest));
        Assert.False(File.Exists(registration.FirefoxManifest));
        Assert.True(registration.EnsureRegistered(exeDir));
    }

    [Fact]
    public async Task The_first_start_without_Setups_startup_entry_turns_Start_with_Windows_off_and_repairs_the_host()
    {
        var paths = new AppPaths(Path.Combine(_dir, "data"));
        var settings = new SettingsService(paths);
        settings.Load();
        // A fresh settings file starts with RunAtStartup on, which the first-run sync is expected
        // to switch off.
        Assert.True(settings.Current.General.RunAtStartup);
        var exeDir = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
        // An empty file at the host executable path is enough for registration to point at it.
        File.WriteAllText(BrowserRegistration.HostExePath(exeDir), "");
        var ui = new InlineUiDispatcher();

        using (var sync = new RegistrationSync(settings, new BrowserRegistration(paths), new StartupRegistration(),
            new ProtocolRegistration(), Path.Combine(exeDir, "PELBEZO.exe"), ui))
            sync.SyncAll(firstRun: true);
        // Work the sync queued on the UI dispatcher runs only when drained, so the results are
        // read after this.
        await ui.DrainAsync();

        // A second service reading from disk shows the change was saved, not just held in memory.
        var next = new SettingsService(paths);
        next.Load();
        Assert.False(next.Current.General.RunAtStartup);
        Assert.True(new BrowserRegistration(paths).IsRegistered(exeDir));
    }
}
