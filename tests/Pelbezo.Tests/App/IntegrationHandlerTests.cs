/*
 * Starts an IpcServer on a pipe name unique to the test, with IntegrationHandler.HandleAsync
 * answering each request. A PipeNativeHostApp client connects and sends JSON messages carrying id,
 * type and data, and the reply is picked out by its id. Work the handler posts for the UI goes to
 * an InlineUiDispatcher, which the tests drain before checking results. Command lines the handler
 * forwards are collected in a list. Each test stops the server in finally, so the pipe is released
 * even when an assertion fails.
 */
using System.Text;
using System.Text.Json.Nodes;
using Pelbezo.App.Services;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;
using Pelbezo.Tests.Downloads;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>
/// The app's end of the pipe as AppRuntime builds it: IntegrationHandler over the core services, the download flow
/// and the headless UI, answering a browser session and a second PELBEZO over a real IpcServer.
/// </summary>
public sealed class IntegrationHandlerTests : DownloadTestBase
{
    /// <summary>
    /// This bounds the wait for any single reply and for a browser download, so a missing answer
    /// ends in a timeout instead of a hang.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A new pipe name per test instance keeps concurrent tests from reaching each other's server.
    /// </summary>
    private readonly string _pipe = "PELBEZO.Test." + Guid.NewGuid().ToString("N");
    private readonly InlineUiDispatcher _dispatcher = new();
    /// <summary>
    /// The handler's command-line callback adds to this list under a lock, since the callback may
    /// run off the test thread.
    /// </summary>
    private readonly List<AppCommandLine> _commandLines = [];
    /// <summary>
    /// One state object is shared by the download flow, the handler, the extension bridge and the
    /// test that waits on it for a browser download.
    /// </summary>
    private readonly AppState _state = new();

    private string HeadlessFile => Path.Combine(DataDir, "logs", "headless-ui.jsonl");

    /// <summary>The handler on the pipe, wired as AppRuntime.StartAsync wires it.</summary>
    private (IpcServer Server, DownloadFlowCore Flow) Serve(CoreServices core)
    {
        var ui = new HeadlessAppUi(HeadlessFile);
        var state = _state;
        var flow = new DownloadFlowCore(core.Downloads, core.Queues, core.License, core.Media, core.Settings, ui,
            core.Paths, () => state.CookieProvider);
        // The last argument receives each command line the handler forwards, and records it where
        // AppRuntime would act on it.
        var handler = new IntegrationHandler(core.Settings, core.License, core.Paths, state,
            new ExtensionBridge(state, new AppStateStore(core.Paths.DataDir)), flow,
            new MediaFormatsService(core.Media, core.Paths, core.Settings), new GrabLinksAssembler(), ui, _dispatcher,
            line => { lock (_commandLines) _commandLines.Add(line); });
        var server = new IpcServer(_pipe, handler.HandleAsync);
        server.Start();
        return (server, flow);
    }

    private async Task<PipeNativeHostApp> ConnectAsync()
    {
        // The client's log callback discards every message.
        Action<LogLevel, string, Exception?> noLog = (_, _, _) => { };
        // Because ConnectAsync passes launch false, the client only connects to the server already
        // started here and never starts the app.
        var client = new PipeNativeHostApp(_pipe, "", noLog, publicPipe: false);
        Assert.True(await client.ConnectAsync(launch: false, CancellationToken.None));
        return client;
    }

    private static async Task<JsonObject> AskAsync(PipeNativeHostApp client, string type, JsonObject? data = null)
    {
        // A unique id per request lets its reply be found among other messages on the same stream.
        var id = Guid.NewGuid().ToString("N");
        var request = new JsonObject { ["id"] = id, ["type"] = type, ["data"] = data ?? new JsonObject() };
        await client.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), CancellationToken.None);
        // Messages whose id differs are skipped. Each MoveNextAsync is bounded by Wait, so a
        // silent server raises TimeoutException.
        await using var replies = client.ReceiveAsync().GetAsyncEnumerator();
        while (await replies.MoveNextAsync().AsTask().WaitAsync(Wait))
            if ((string?)replies.Current["id"] == id)
                return replies.Current;
        // This is reached only when the reply stream ends without a matching id.
        throw new InvalidOperationException("The pipe closed without an answer");
    }

    [Fact]
    public async Task A_browser_session_pings_and_sends_a_download_but_cannot_hand_over_a_command_line_and_a_second_pelbezo_can()
    {
        var (server, _) = Serve(Core);
        try
        {
            await using var browser = await ConnectAsync();
            // The client's version string is arbitrary, because the reply reports the app's own
            // Product.Version together with a config object.
            var ping = await AskAsync(browser, "ping", new JsonObject { ["version"] = "2.0.1" });
            Assert.True((bool)ping["ok"]!);
            Assert.Equal(Product.Version, (string)ping["data"]!["version"]!);
            Assert.NotNull(ping["data"]!["config"]);

            // Accepted, and added on the UI thread by the download flow, which fetches the file from the server.
            var body = RangeFileServer.RandomBytes(100_000);
            Server.Serve("/page.bin", body);
            // The add is posted to the dispatcher, so the dispatcher is drained before the single
            // resulting download is awaited and its file compared with the served body.
            var download = await AskAsync(browser, "download", new JsonObject { ["url"] = Server.Url("page.bin"), ["silent"] = true });
            Assert.True((bool)download["data"]!["accepted"]!);
            await _dispatcher.DrainAsync();
            var added = await WaitForEndAsync(Core, Assert.Single(Core.Downloads.Items).Id);
            Assert.Equal(body, await File.ReadAllBytesAsync(added.FullPath));

            // The page's session spoke as the browser: it may not raise the window through a command line.
            var refused = await AskAsync(browser, "args", new JsonObject { ["args"] = new JsonArray("--tray") });
            Assert.Equal((false, "forbidden"), ((bool)refused["ok"]!, (string)refused["error"]!));

            // A second PELBEZO started with a download hands its leftovers over the same pipe.
            var launch = LaunchOptions.Parse(["--test-pipe=" + _pipe, "/n", "/d", "https://a.example/f.zip"], _ => null);
            // The first StartAsync with empty arguments returns a handle. A second call with the
            // same mutex and pipe names returns null, after its arguments reach the handler, which
            // records them as one command line.
            using var first = await SingleInstance.StartAsync(launch.MutexName, launch.PipeName, []);
            Assert.NotNull(first);
            Assert.Null(await SingleInstance.StartAsync(launch.MutexName, launch.PipeName, launch.Arguments));
            await _dispatcher.DrainAsync();
            var line = Assert.Single(_commandLines);
            var forwarded = Assert.Single(line.Downloads);
            Assert.Equal("https://a.example/f.zip", forwarded.Url);
            // The forwarded download is not marked as needing confirmation.
            Assert.False(forwarded.RequiresConfirmation);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task A_window_waiting_for_a_fresh_address_takes_the_browsers_download_instead_of_the_list()
    {
        var (server, _) = Serve(Core);
        try
        {
            using var cancel = new CancellationTokenSource(Wait);
            // The waiter is registered before connecting, so it is in place when the matching
            // request arrives, and the token ends the wait after Wait if nothing matches.
            var waiting = _state.WaitForBrowserDownloadAsync(r => r.Url.EndsWith("/movie.mkv", StringComparison.Ordinal), cancel.Token);
            await using var browser = await ConnectAsync();

            var other = await AskAsync(browser, "download", new JsonObject { ["url"] = "https://a.example/other.zip", ["silent"] = true });
            // Only this address ends with /movie.mkv, so it satisfies the predicate and other.zip
            // does not.
            var fresh = await AskAsync(browser, "download", new JsonObject { ["url"] = "https://cdn.example/t=2/movie.mkv", ["silent"] = true });
            await _dispatcher.DrainAsync();

            Assert.True((bool)other["data"]!["accepted"]! && (bool)fresh["data"]!["accepted"]!);
            Assert.Equal("https://cdn.example/t=2/movie.mkv", (await waiting)?.Url);
            // Only the other link went on to the add procedure.
            Assert.Single(_dispatcher.Posted);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task An_ended_trial_takes_no_download()
    {
        // A separate data folder gets a license record whose first run was 31 days ago and last
        // sighting yesterday, the state this test expects to count as an ended trial.
        var dir = Path.Combine(DataDir, "expired");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "license.json"),
            $$"""{"firstRunUtc":"{{DateTime.UtcNow.AddDays(-31):O}}","lastSeenUtc":"{{DateTime.UtcNow.AddDays(-1):O}}"}""");
        // A core of its own over that folder serves the handler, leaving the base class's Core
        // untouched.
        await using var core = await CoreServices.CreateAsync(new AppPaths(dir));
        Server.Serve("/blocked.bin", RangeFileServer.RandomBytes(1000));
        var (server, flow) = Serve(core);
        try
        {
            await using var browser = await ConnectAsync();
            var answer = await AskAsync(browser, "download", new JsonObject { ["url"] = Server.Url("blocked.bin"), ["silent"] = true });
            await _dispatcher.DrainAsync();

            Assert.False((bool)answer["data"]!["accepted"]!);
            Assert.Empty(core.Downloads.Items);
            // Zero requests for the file show that the refusal came before any fetch.
            Assert.Equal(0, Server.Gets("blocked.bin"));
            // Nor does a download whose details a window already confirmed get in.
            Assert.Throws<InvalidOperationException>(() => flow.AddChosen(new NewDownloadRequest { Url = Server.Url("blocked.bin") }, start: true));
            Assert.Empty(core.Downloads.Items);
        }
        finally
        {
            await server.StopAsync();
        }
    }
}
