using System.Collections.Concurrent;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// One client of the <see cref="IpcServer"/>: a native host carrying a browser session, or a second PELBEZO run. Both
/// sides may ask: the client's requests go to the server's handler, each on its own task so a slow one (media formats)
/// never holds up the replies the app is waiting for on the same connection (<see cref="SendRequestAsync"/>).
/// </summary>
public sealed class IpcConnection
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<IpcResponse>> _pending = new();
    private readonly CancellationTokenSource _closed;
    private long _nextRequest;
    private int _isClosed;

    internal IpcConnection(long id, Stream stream, CancellationToken serverStopping)
    {
        Id = id;
        _stream = stream;
        _closed = CancellationTokenSource.CreateLinkedTokenSource(serverStopping);
    }

    /// <summary>Unique among the server's connections for the life of the server.</summary>
    public long Id { get; }

    public bool IsConnected => Volatile.Read(ref _isClosed) == 0;

    /// <summary>Set once the connection said hostHello: it speaks for a browser extension, which may not use the
    /// requests meant for a second PELBEZO run.</summary>
    public bool IsBrowserSession { get; set; }

    /// <summary>
    /// Sends a request to the client and waits for its reply. Throws TimeoutException when none comes in
    /// <paramref name="timeout"/>, and IpcUnavailableException when the connection is or becomes closed.
    /// </summary>
    public async Task<IpcResponse> SendRequestAsync(IpcRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(request.Id))
            request.Id = "app-" + Interlocked.Increment(ref _nextRequest);
        TaskCompletionSource<IpcResponse> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pending.TryAdd(request.Id, reply))
            throw new InvalidOperationException($"A request with id '{request.Id}' is already waiting on connection {Id}");
        try
        {
            await WriteAsync(request.ToUtf8(), ct).ConfigureAwait(false);
            return await reply.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(request.Id, out _);
        }
    }

    private async Task WriteAsync(byte[] json, CancellationToken ct)
    {
        if (!IsConnected)
            throw new IpcUnavailableException($"Connection {Id} is closed");
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await MessageFrame.WriteAsync(_stream, json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Close();
            throw new IpcUnavailableException($"Connection {Id} closed while writing", ex);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>Reads the client's messages until it goes away or the server stops, then closes.</summary>
    internal async Task RunAsync(Func<IpcRequest, IpcConnection, CancellationToken, Task<IpcResponse>> handler)
    {
        CancellationToken ct = _closed.Token;
        try
        {
            while (await MessageFrame.ReadAsync(_stream, ct).ConfigureAwait(false) is { } frame)
            {
                if (ProtocolJson.Parse(frame) is not { } message)
                {
                    Log.Warn($"Connection {Id} sent a message that is not a JSON object; ignored");
                    continue;
                }
                if (!ProtocolJson.IsResponse(message))
                    _ = HandleAsync(IpcRequest.FromJson(message), handler, ct);
                else if (_pending.TryRemove(ProtocolJson.IdOf(message), out TaskCompletionSource<IpcResponse>? reply))
                    reply.TrySetResult(IpcResponse.FromJson(message));
                else
                    Log.Debug($"Connection {Id} answered '{ProtocolJson.IdOf(message)}', which no longer waits");
            }
        }
        catch (InvalidDataException ex)
        {
            Log.Warn($"Connection {Id} broke the framing; closing it", ex);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The client went away or the server is stopping.
        }
        finally
        {
            Close();
        }
    }

    private async Task HandleAsync(IpcRequest request,
        Func<IpcRequest, IpcConnection, CancellationToken, Task<IpcResponse>> handler, CancellationToken ct)
    {
        IpcResponse response;
        try
        {
            response = await handler(request, this, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Log.Error($"The '{request.Type}' request on connection {Id} failed", ex);
            response = IpcResponse.Failure(request.Id, "internal_error");
        }
        try
        {
            await WriteAsync(response.ToUtf8(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IpcUnavailableException or OperationCanceledException)
        {
            Log.Debug($"The reply to '{request.Type}' on connection {Id} was not delivered: {ex.Message}");
        }
    }

    /// <summary>Closes the pipe once; the requests still waiting for a reply fail at once instead of at their timeout.</summary>
    internal void Close()
    {
        if (Interlocked.Exchange(ref _isClosed, 1) == 1)
            return;
        _closed.Cancel();
        _stream.Dispose();
        foreach (TaskCompletionSource<IpcResponse> reply in _pending.Values)
            reply.TrySetException(new IpcUnavailableException($"Connection {Id} closed before it answered"));
    }
}
