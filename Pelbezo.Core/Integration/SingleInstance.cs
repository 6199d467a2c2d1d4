using System.IO.Pipes;
using System.Text.Json.Nodes;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// One PELBEZO per user. The first run holds a named mutex for as long as it lives; a later run hands its
/// command line to the first over the pipe (<c>args</c>, or <c>show</c> when it has none) and exits. While
/// the first is still starting or already closing it answers <c>starting</c> or <c>stopping</c>, and the
/// later run waits and tries again: once the first has gone, the later run becomes the first.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>How long a later run keeps trying before it gives up on a first run that never answers.</summary>
    public static readonly TimeSpan DefaultHandOverWait = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ReplyWait = TimeSpan.FromSeconds(40);

    private readonly Thread _owner;
    private readonly ManualResetEventSlim _release;
    private int _disposed;

    private SingleInstance(Thread owner, ManualResetEventSlim release)
    {
        _owner = owner;
        _release = release;
    }

    /// <summary>
    /// Makes this process the first run, or hands <paramref name="args"/> to the first run. Returns the
    /// instance to keep (and dispose on exit) when this process is the first; <c>null</c> when it should exit.
    /// </summary>
    public static async Task<SingleInstance?> StartAsync(string mutexName, string pipeName, IReadOnlyList<string> args,
        TimeSpan? handOverWait = null, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + (handOverWait ?? DefaultHandOverWait);
        while (true)
        {
            if (TryAcquire(mutexName) is { } first) return first;
            var answer = await HandOverAsync(pipeName, args, ct).ConfigureAwait(false);
            if (answer is null) return null;
            if (DateTime.UtcNow > deadline)
            {
                Log.Warn($"The running PELBEZO did not take the command line ({answer}); giving up");
                return null;
            }
            await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes the mutex on a thread of its own, which keeps it until <see cref="Dispose"/>: a mutex belongs to the
    /// thread that took it, and the app releases it from wherever shutdown ends. <c>null</c> when another run has it.
    /// </summary>
    private static SingleInstance? TryAcquire(string mutexName)
    {
        var owned = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            using var mutex = new Mutex(false, @"Local\" + mutexName);
            bool mine;
            try { mine = mutex.WaitOne(0); }
            // A run that died holding it left it abandoned, and abandoned means it is ours now.
            catch (AbandonedMutexException) { mine = true; }
            owned.SetResult(mine);
            if (!mine) return;
            release.Wait();
            mutex.ReleaseMutex();
        }) { IsBackground = true, Name = "PELBEZO single instance" };
        thread.Start();
        if (owned.Task.GetAwaiter().GetResult()) return new SingleInstance(thread, release);
        thread.Join();
        release.Dispose();
        return null;
    }

    /// <summary>Sends the command line once. <c>null</c> when it was taken (or refused for good); otherwise why to try again.</summary>
    private static async Task<string?> HandOverAsync(string pipeName, IReadOnlyList<string> args, CancellationToken ct)
    {
        var request = new IpcRequest
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = args.Count > 0 ? "args" : "show",
            Data = args.Count > 0 ? new JsonObject { ["args"] = new JsonArray([.. args.Select(a => (JsonNode?)JsonValue.Create(a))]) } : null,
        };
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);
            await MessageFrame.WriteAsync(pipe, request.ToUtf8(), ct).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ReplyWait);
            while (await MessageFrame.ReadAsync(pipe, timeout.Token).ConfigureAwait(false) is { } frame)
            {
                if (ProtocolJson.Parse(frame) is not { } message || !ProtocolJson.IsResponse(message)) continue;
                var response = IpcResponse.FromJson(message);
                if (response.Id != request.Id) continue;
                if (response.Ok == true)
                {
                    Log.Info($"Handed the command line to the running PELBEZO ({request.Type})");
                    return null;
                }
                if (response.Error is "starting" or "stopping") return response.Error;
                Log.Warn($"The running PELBEZO refused the command line: {response.Error}");
                return null;
            }
            return "closed";
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or InvalidDataException
                                       || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // No pipe yet (the first run is still opening it) or no more (it is exiting): try again.
            Log.Debug($"Handing over the command line: {ex.GetType().Name}");
            return "unreachable";
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _release.Set();
        _owner.Join(TimeSpan.FromSeconds(2));
        _release.Dispose();
    }
}
