/*
 * Drives NativeMessagingPump with length-prefixed JSON frames, through either real anonymous pipes
 * or in-memory streams. The tests check the hello sent on connect, relaying in both directions,
 * the size cap on replies, the answers given when the app is absent, how broken input ends the
 * pump and which origins are allowed. Frames and ReadFrames build and parse the 4-byte length
 * prefix plus UTF-8 JSON that the browser side uses.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.Tests.Integration;

/// <summary>
/// The native host as Program joins it (NativeMessagingPump over a PipeNativeHostApp) against a real IpcServer on a
/// test pipe. The browser's side is a pair of OS pipes speaking Chrome's framing, written here byte by byte.
/// </summary>
public sealed class NativeHostTests : IDisposable
{
    /// <summary>
    /// The origin handed to the pump, which must be one of NativeHostOrigin's allowed identities.
    /// </summary>
    private const string Origin = "chrome-extension://offpgfbpijgpfliojdmbkecpeeikekim/";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private static readonly Action<LogLevel, string, Exception?> NoLog = (_, _, _) => { };

    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-host-").FullName;
    private readonly string _pipeName = "PELBEZO.Test." + Guid.NewGuid().ToString("N");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Host_says_hello_relays_both_ways_and_ends_with_the_browser()
    {
        // Keeps the connection from the hello so the test can later send a request the other way,
        // app to browser.
        TaskCompletionSource<(IpcRequest Request, IpcConnection Connection)> hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<long> disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        IpcServer server = new(_pipeName, (request, connection, _) =>
        {
            if (request.Type == "hostHello")
                hello.TrySetResult((request, connection));
            // "mediaFormats" returns a 2,000,000-character string, enough to exceed the reply cap.
            // Other types echo back the request's url.
            JsonNode data = request.Type == "mediaFormats"
                ? new JsonObject { ["formats"] = new string('x', 2_000_000) }
                : new JsonObject { ["url"] = request.Data?["url"]?.DeepClone() };
            return Task.FromResult(IpcResponse.Success(request.Id, data));
        });
        server.ClientDisconnected += connection => disconnected.TrySetResult(connection.Id);
        server.Start();
        try
        {
            await using Browser browser = new();
            PipeNativeHostApp app = new(_pipeName, Path.Combine(_dir, "PELBEZO.exe"), NoLog, publicPipe: false);
            // RunAsync keeps relaying until the browser side closes its input, then completes with
            // an exit code.
            Task<int> run = new NativeMessagingPump(browser.HostStdin, browser.HostStdout, app,
                new NativeMessagingPumpOptions { Origin = Origin }, NoLog).RunAsync();

            (IpcRequest helloRequest, IpcConnection connection) = await hello.Task.WaitAsync(Wait);
            // Connecting sends "hostHello" carrying the origin before any browser message is
            // relayed.
            Assert.Equal(Origin, helloRequest.Data?["origin"]?.GetValue<string>());

            await browser.SendAsync(new JsonObject { ["id"] = "1", ["type"] = "download", ["data"] = new JsonObject { ["url"] = "https://example.com/a.zip" } });
            JsonObject reply = await browser.ReceiveAsync();
            Assert.Equal("1", reply["id"]!.GetValue<string>());
            Assert.True(reply["ok"]!.GetValue<bool>());
            Assert.Equal("https://example.com/a.zip", reply["data"]!["url"]!.GetValue<string>());

            // Over Chrome's 1 MB the browser would drop the host: the reply is replaced by a failure.
            await browser.SendAsync(new JsonObject { ["id"] = "2", ["type"] = "mediaFormats" });
            reply = await browser.ReceiveAsync();
            Assert.Equal("2", reply["id"]!.GetValue<string>());
            Assert.Equal("too_large", reply["error"]!.GetValue<string>());

            // Going the other way, the app's request is written to the browser with an id of the
            // host's choosing. The browser answers with that id, and the host routes the answer
            // back to the waiting call.
            Task<IpcResponse> asking = connection.SendRequestAsync(
                new IpcRequest { Type = "cookies.request", Url = "https://example.com/", Reason = "api.request" }, Wait);
            JsonObject asked = await browser.ReceiveAsync();
            Assert.Equal("cookies.request", asked["type"]!.GetValue<string>());
            Assert.Equal("https://example.com/", asked["url"]!.GetValue<string>());
            await browser.SendAsync(new JsonObject
            {
                ["id"] = asked["id"]!.DeepClone(),
                ["ok"] = true,
                ["data"] = new JsonObject { ["cookies"] = new JsonArray(new JsonObject { ["domain"] = "example.com", ["name"] = "sid", ["value"] = "1" }) },
            });
            IpcResponse answer = await asking.WaitAsync(Wait);
            Assert.True(answer.Ok);
            Assert.Equal("sid", answer.Data!["cookies"]![0]!["name"]!.GetValue<string>());

            // Ending the browser's input stops the pump with 0, and the server sees the client
            // leave.
            browser.CloseInput();
            Assert.Equal(0, await run.WaitAsync(Wait));
            Assert.Equal(connection.Id, await disconnected.Task.WaitAsync(Wait));
            Assert.False(connection.IsConnected);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    /// <summary>Without the app a ping comes from settings.json; anything else fails, and only the public pipe may
    /// start the app (here a script standing in for PELBEZO.exe that leaves a mark).</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Without_the_app_a_ping_is_answered_from_settings_and_only_the_public_pipe_starts_it(bool publicPipe)
    {
        if (OperatingSystem.IsWindows())
            return; // the stand-in PELBEZO.exe is a shell script
        AppPaths paths = new(_dir);
        // Non-default capture settings, so the ping reply can only have taken them from this file.
        JsonStore.Save(paths.SettingsFile, new AppSettings { Capture = new CaptureSettings { Enabled = false, FileTypes = ["zip"], MinSizeKb = 512 } });
        string exe = Path.Combine(_dir, "PELBEZO.exe");
        string mark = Path.Combine(_dir, "started");
        File.WriteAllText(exe, $"#!/bin/sh\ntouch '{mark}'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        MemoryStream stdout = new();
        // LaunchWait of one second keeps the wait for an app that never answers short.
        PipeNativeHostApp app = new(_pipeName, exe, NoLog, publicPipe) { LaunchWait = TimeSpan.FromSeconds(1) };
        NativeMessagingPumpOptions options = new() { Origin = Origin, CaptureConfig = () => CaptureConfigFactory.Load(paths) };
        int exit = await new NativeMessagingPump(Frames(
                new JsonObject { ["id"] = "p", ["type"] = "ping", ["data"] = new JsonObject { ["version"] = "1.0" } },
                new JsonObject { ["id"] = "d", ["type"] = "download", ["data"] = new JsonObject { ["url"] = "https://example.com/a.zip" } }),
            stdout, app, options, NoLog).RunAsync();

        Assert.Equal(0, exit);
        List<JsonObject> replies = ReadFrames(stdout);
        Assert.Equal(2, replies.Count);
        JsonNode ping = replies[0]["data"]!;
        // The ping is answered with appRunning false and the capture settings read from disk,
        // while the download fails with "app_unavailable".
        Assert.False(ping["appRunning"]!.GetValue<bool>());
        Assert.False(ping["config"]!["enabled"]!.GetValue<bool>());
        Assert.Equal(512, ping["config"]!["minSizeKb"]!.GetValue<int>());
        Assert.Equal("zip", ping["config"]!["fileTypes"]![0]!.GetValue<string>());
        Assert.Equal("d", replies[1]["id"]!.GetValue<string>());
        Assert.Equal("app_unavailable", replies[1]["error"]!.GetValue<string>());
        // Polls up to 50 times, 100 ms apart, about 5 seconds, because the script runs in its own
        // process.
        for (int i = 0; publicPipe && !File.Exists(mark) && i < 50; i++)
            await Task.Delay(100);
        Assert.Equal(publicPipe, File.Exists(mark));
    }

    [Theory]
    [InlineData("length cut short", 1, "")]
    [InlineData("message cut short", 1, "")]
    [InlineData("oversize", 1, "")]
    [InlineData("bad json", 0, "bad_json ok")]
    public async Task A_broken_browser_stream_ends_the_host_and_bad_json_is_answered(string input, int exitCode, string replies)
    {
        byte[] ping = Frames(new JsonObject { ["id"] = "p", ["type"] = "ping" }).ToArray();
        // Broken inputs: two bytes of a 4-byte header, a header saying 10 followed by 2 bytes, and
        // a header of int.MaxValue. The last case is a valid 8-byte frame of non-JSON text
        // followed by a ping.
        byte[] stdin = input switch
        {
            "length cut short" => [5, 0],
            "message cut short" => [.. Header(10), .. "{}"u8],
            "oversize" => [.. Header(int.MaxValue), .. "{}"u8],
            _ => [.. Header(8), .. "not json"u8, .. ping],
        };
        MemoryStream stdout = new();
        PipeNativeHostApp app = new(_pipeName, Path.Combine(_dir, "PELBEZO.exe"), NoLog, publicPipe: false);

        int exit = await new NativeMessagingPump(new MemoryStream(stdin), stdout, app, new NativeMessagingPumpOptions(), NoLog).RunAsync();

        Assert.Equal(exitCode, exit);
        // Each reply becomes its error code or "ok". Bad JSON is answered with "bad_json" and the
        // pump goes on to the ping with exit 0, while the broken streams end it with 1 and no
        // reply.
        Assert.Equal(replies, string.Join(' ', ReadFrames(stdout).Select(r => r["error"]?.GetValue<string>() ?? "ok")));
    }

    [Theory]
    [InlineData("chrome-extension://offpgfbpijgpfliojdmbkecpeeikekim/", true)]
    [InlineData("pelbezo@product.example", true)]
    [InlineData(null, false)]
    [InlineData("", false)]
    [InlineData("chrome-extension://offpgfbpijgpfliojdmbkecpeeikekim", false)]
    [InlineData("CHROME-EXTENSION://OFFPGFBPIJGPFLIOJDMBKECPEEIKEKIM/", false)]
    [InlineData("chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/", false)]
    [InlineData("pelbezo@other.example", false)]
    public void Only_the_extensions_own_ids_may_start_the_host(string? origin, bool allowed)
    {
        // The match is exact: the trailing slash is required, case counts, and any other extension
        // id or address is refused.
        Assert.Equal(allowed, NativeHostOrigin.IsAllowed(origin));
        Assert.All(NativeHostOrigin.AllowedOrigins, id => Assert.Matches("^(chrome-extension://[a-p]{32}/|[a-z]+@[a-z.]+)$", id));
    }

    /// <summary>
    /// BitConverter writes the length in the machine's byte order, which is the order Chrome's
    /// native messaging framing uses.
    /// </summary>
    private static byte[] Header(int length) => BitConverter.GetBytes(length);

    /// <summary>
    /// Each message is written as its length, then its UTF-8 JSON. The stream is rewound so the
    /// pump reads from the start.
    /// </summary>
    private static MemoryStream Frames(params JsonObject[] messages)
    {
        MemoryStream stream = new();
        foreach (JsonObject message in messages)
        {
            byte[] json = Encoding.UTF8.GetBytes(message.ToJsonString());
            stream.Write(Header(json.Length));
            stream.Write(json);
        }
        stream.Position = 0;
        return stream;
    }

    private static List<JsonObject> ReadFrames(MemoryStream stdout)
    {
        List<JsonObject> messages = [];
        byte[] all = stdout.ToArray();
        // Walks the output frame by frame: 4 length bytes, then that many bytes of JSON.
        for (int at = 0; at < all.Length;)
        {
            int length = BitConverter.ToInt32(all, at);
            messages.Add(JsonNode.Parse(all.AsSpan(at + 4, length))!.AsObject());
            at += 4 + length;
        }
        return messages;
    }

    /// <summary>The browser's end: what it writes is the host's stdin, what the host writes to stdout it reads.</summary>
    private sealed class Browser : IAsyncDisposable
    {
        /// <summary>
        /// The test keeps the server ends of two one-way pipes, and the pump gets the client ends
        /// as its stdin and stdout.
        /// </summary>
        private readonly AnonymousPipeServerStream _toHost = new(PipeDirection.Out);
        private readonly AnonymousPipeServerStream _fromHost = new(PipeDirection.In);

        public Browser()
        {
            HostStdin = new AnonymousPipeClientStream(PipeDirection.In, _toHost.ClientSafePipeHandle);
            HostStdout = new AnonymousPipeClientStream(PipeDirection.Out, _fromHost.ClientSafePipeHandle);
        }

        public Stream HostStdin { get; }

        public Stream HostStdout { get; }

        /// <summary>
        /// Writes one framed message to the pipe the host reads as stdin.
        /// </summary>
        public async Task SendAsync(JsonObject message) => await Frames(message).CopyToAsync(_toHost);

        /// <summary>
        /// Reads exactly the 4-byte header, then exactly the body it announces, each read bounded
        /// by Wait.
        /// </summary>
        public async Task<JsonObject> ReceiveAsync()
        {
            byte[] header = new byte[4];
            await _fromHost.ReadExactlyAsync(header).AsTask().WaitAsync(Wait);
            byte[] json = new byte[BitConverter.ToInt32(header)];
            await _fromHost.ReadExactlyAsync(json).AsTask().WaitAsync(Wait);
            return JsonNode.Parse(json)!.AsObject();
        }

        /// <summary>
        /// Disposing the writing end gives the host end-of-input, which is how the browser leaving
        /// looks to the pump.
        /// </summary>
        public void CloseInput() => _toHost.Dispose();

        /// <summary>
        /// Both server ends and the client ends given to the host are closed here.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _toHost.DisposeAsync();
            await _fromHost.DisposeAsync();
            await HostStdin.DisposeAsync();
            await HostStdout.DisposeAsync();
        }
    }
}
