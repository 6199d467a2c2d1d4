using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// The native host's end of the app's pipe. It connects when asked; on the public pipe an absent app is started from
/// PELBEZO.exe beside the host and waited for. A test pipe never starts anything, so a test run can neither start nor
/// reach the developer's installed PELBEZO.
/// </summary>
public sealed class PipeNativeHostApp : IAsyncDisposable
{
    private const int ProbeMilliseconds = 300;

    private readonly string _pipeName;
    private readonly string _exePath;
    private readonly Action<LogLevel, string, Exception?> _log;
    private readonly bool _publicPipe;
    private readonly SemaphoreSlim _write = new(1, 1);
    private NamedPipeClientStream? _pipe;

    public PipeNativeHostApp(string pipeName, string exePath, Action<LogLevel, string, Exception?> log, bool publicPipe)
    {
        _pipeName = pipeName;
        _exePath = exePath;
        _log = log;
        _publicPipe = publicPipe;
    }

    /// <summary>How long an app this host started has to open its pipe; it opens it before its window is up.</summary>
    internal TimeSpan LaunchWait { get; init; } = TimeSpan.FromSeconds(20);

    public bool IsConnected => Volatile.Read(ref _pipe) is not null;

    /// <summary>
    /// Connects to the app. When nobody listens and <paramref name="launch"/> is set, the app is started (public pipe
    /// only) and the connection retried until <see cref="LaunchWait"/> ends. False when there is no app to talk to.
    /// </summary>
    public async Task<bool> ConnectAsync(bool launch, CancellationToken ct)
    {
        if (IsConnected)
            return true;
        if (await TryConnectAsync(ProbeMilliseconds, ct).ConfigureAwait(false))
            return true;
        if (!launch || !_publicPipe || !StartApp())
            return false;
        Stopwatch waited = Stopwatch.StartNew();
        while (waited.Elapsed < LaunchWait)
        {
            if (await TryConnectAsync(1000, ct).ConfigureAwait(false))
                return true;
        }
        _log(LogLevel.Warning, $"PELBEZO did not open its pipe within {LaunchWait.TotalSeconds:0} s of starting", null);
        return false;
    }

    private async Task<bool> TryConnectAsync(int timeoutMilliseconds, CancellationToken ct)
    {
        NamedPipeClientStream pipe = new(".", _pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(timeoutMilliseconds, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            _log(LogLevel.Debug, $"No PELBEZO on pipe '{_pipeName}'", ex);
            return false;
        }
        Volatile.Write(ref _pipe, pipe);
        _log(LogLevel.Info, $"Connected to pipe '{_pipeName}'", null);
        return true;
    }

    private bool StartApp()
    {
        if (!File.Exists(_exePath))
        {
            _log(LogLevel.Warning, "PELBEZO is not running and cannot be started: " + _exePath + " is missing", null);
            return false;
        }
        try
        {
            // Shell execute: the app must not inherit the host's stdin/stdout, which belong to the browser.
            using Process? process = Process.Start(new ProcessStartInfo(_exePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(_exePath),
            });
            _log(LogLevel.Info, "Started " + _exePath, null);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            _log(LogLevel.Warning, "Starting PELBEZO failed", ex);
            return false;
        }
    }

    /// <summary>Sends one message (UTF-8 JSON) to the app. Throws IpcUnavailableException when there is no
    /// connection or it broke; a broken one is dropped, so the next message connects afresh.</summary>
    public async Task SendAsync(byte[] json, CancellationToken ct)
    {
        NamedPipeClientStream pipe = Volatile.Read(ref _pipe) ?? throw new IpcUnavailableException("PELBEZO is not connected");
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await MessageFrame.WriteAsync(pipe, json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Disconnect(pipe);
            throw new IpcUnavailableException("The pipe to PELBEZO broke", ex);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>The app's messages on the current connection, until the app closes it; then the connection is
    /// dropped. Each connection has its own reader, so a reconnect never shares one.</summary>
    public async IAsyncEnumerable<JsonObject> ReceiveAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        NamedPipeClientStream? pipe = Volatile.Read(ref _pipe);
        if (pipe is null)
            yield break;
        while (await ReadAsync(pipe, ct).ConfigureAwait(false) is { } message)
            yield return message;
        Disconnect(pipe);
    }

    private async Task<JsonObject?> ReadAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        try
        {
            while (await MessageFrame.ReadAsync(pipe, ct).ConfigureAwait(false) is { } frame)
            {
                if (ProtocolJson.Parse(frame) is { } message)
                    return message;
                _log(LogLevel.Warning, "PELBEZO sent a message that is not a JSON object; ignored", null);
            }
            _log(LogLevel.Info, "PELBEZO closed the pipe", null);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException or OperationCanceledException)
        {
            _log(LogLevel.Info, "The pipe to PELBEZO closed", ex);
        }
        return null;
    }

    private void Disconnect(NamedPipeClientStream pipe)
    {
        Interlocked.CompareExchange(ref _pipe, null, pipe);
        pipe.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _pipe, null) is { } pipe)
            return pipe.DisposeAsync();
        return ValueTask.CompletedTask;
    }
}
