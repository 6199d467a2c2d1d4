using System.Text;
using System.Text.Json.Nodes;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// The native host's work: Chrome native messaging on stdin/stdout on one side, the app's pipe on the other. Each
/// browser message goes to the app as received and each of the app's messages (replies and its own requests) goes to
/// the browser. Every connection to the app opens with hostHello and the origin, which makes it a browser session.
/// Without an app, a ping is answered from the capture settings and anything else fails with "app_unavailable";
/// only a message that needs the app starts it.
/// </summary>
public sealed class NativeMessagingPump
{
    /// <summary>The id of the host's own hostHello, whose reply stays in the host.</summary>
    internal const string HelloId = "host.hello";

    private readonly Stream _stdin;
    private readonly Stream _stdout;
    private readonly PipeNativeHostApp _app;
    private readonly NativeMessagingPumpOptions _options;
    private readonly Action<LogLevel, string, Exception?> _log;
    private readonly SemaphoreSlim _write = new(1, 1);
    private Task _reader = Task.CompletedTask;

    public NativeMessagingPump(Stream stdin, Stream stdout, PipeNativeHostApp app, NativeMessagingPumpOptions options,
        Action<LogLevel, string, Exception?> log)
    {
        _stdin = stdin;
        _stdout = stdout;
        _app = app;
        _options = options;
        _log = log;
    }

    /// <summary>Runs until the browser closes stdin. Exit code 0 then, 1 when the browser's stream broke the framing.</summary>
    public async Task<int> RunAsync()
    {
        try
        {
            // An app that is already running learns of the session at once, not at the first message.
            await ConnectAsync(launch: false).ConfigureAwait(false);
            while (await MessageFrame.ReadAsync(_stdin, CancellationToken.None).ConfigureAwait(false) is { } frame)
            {
                if (ProtocolJson.Parse(frame) is { } message)
                {
                    await FromBrowserAsync(frame, message).ConfigureAwait(false);
                    continue;
                }
                _log(LogLevel.Warning, "The browser sent a message that is not a JSON object", null);
                await ToBrowserAsync(new JsonObject { ["ok"] = false, ["error"] = "bad_json" }).ConfigureAwait(false);
            }
            _log(LogLevel.Info, "The browser closed the connection", null);
            return 0;
        }
        catch (InvalidDataException ex)
        {
            _log(LogLevel.Error, "The browser's stream broke the framing", ex);
            return 1;
        }
        finally
        {
            await _app.DisposeAsync().ConfigureAwait(false);
            await _reader.ConfigureAwait(false);
        }
    }

    private async Task FromBrowserAsync(byte[] frame, JsonObject message)
    {
        if (ProtocolJson.IsResponse(message))
        {
            // The browser's answer to a request of the app's.
            if (!await TrySendAsync(frame).ConfigureAwait(false))
                _log(LogLevel.Info, "A reply for PELBEZO arrived after it closed the pipe", null);
            return;
        }
        bool ping = ProtocolJson.StringOf(message["type"]) == "ping";
        if (await ConnectAsync(launch: !ping).ConfigureAwait(false) && await TrySendAsync(frame).ConfigureAwait(false))
            return;
        JsonObject reply = new() { ["id"] = message["id"]?.DeepClone() };
        if (ping)
        {
            CaptureConfig config = _options.CaptureConfig?.Invoke() ?? CaptureConfigFactory.From(new AppSettings());
            reply["ok"] = true;
            reply["data"] = CaptureConfigFactory.PingData(config, appRunning: false);
        }
        else
        {
            reply["ok"] = false;
            reply["error"] = "app_unavailable";
        }
        await ToBrowserAsync(reply).ConfigureAwait(false);
    }

    /// <summary>Connects when not connected; a new connection says hostHello first and gets its own reader.</summary>
    private async Task<bool> ConnectAsync(bool launch)
    {
        if (_app.IsConnected)
            return true;
        if (!await _app.ConnectAsync(launch, CancellationToken.None).ConfigureAwait(false))
            return false;
        IpcRequest hello = new() { Id = HelloId, Type = "hostHello", Data = new JsonObject { ["origin"] = _options.Origin } };
        if (!await TrySendAsync(hello.ToUtf8()).ConfigureAwait(false))
            return false;
        Task previous = _reader;
        _reader = Task.Run(async () =>
        {
            await previous.ConfigureAwait(false);
            await FromAppAsync().ConfigureAwait(false);
        });
        return true;
    }

    private async Task<bool> TrySendAsync(byte[] json)
    {
        try
        {
            await _app.SendAsync(json, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (IpcUnavailableException ex)
        {
            _log(LogLevel.Info, "PELBEZO is not reachable", ex);
            return false;
        }
    }

    private async Task FromAppAsync()
    {
        try
        {
            await foreach (JsonObject message in _app.ReceiveAsync().ConfigureAwait(false))
            {
                if (ProtocolJson.IsResponse(message) && ProtocolJson.IdOf(message) == HelloId)
                {
                    _log(LogLevel.Info, "PELBEZO answered hostHello: " + message.ToJsonString(), null);
                    continue;
                }
                await ToBrowserAsync(message).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _log(LogLevel.Warning, "Writing to the browser failed", ex);
        }
    }

    /// <summary>Writes one message to the browser. Over Chrome's 1 MB limit the browser would drop the host, so a
    /// reply becomes a "too_large" failure and a request of the app's is refused back to the app.</summary>
    private async Task ToBrowserAsync(JsonObject message)
    {
        byte[] json = Encoding.UTF8.GetBytes(message.ToJsonString());
        if (json.Length > MessageFrame.MaxToBrowser)
        {
            _log(LogLevel.Warning, $"A message of {json.Length} bytes is over the browser's limit", null);
            if (!ProtocolJson.IsResponse(message))
            {
                await TrySendAsync(IpcResponse.Failure(ProtocolJson.IdOf(message), "too_large").ToUtf8()).ConfigureAwait(false);
                return;
            }
            json = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["id"] = message["id"]?.DeepClone(),
                ["ok"] = false,
                ["error"] = "too_large",
            }.ToJsonString());
        }
        await _write.WaitAsync().ConfigureAwait(false);
        try
        {
            await MessageFrame.WriteAsync(_stdout, json, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }
}
