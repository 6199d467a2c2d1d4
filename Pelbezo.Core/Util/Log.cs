using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace Pelbezo.Core.Util;

/// <summary>
/// The app's log. Callers on any thread only queue a line; one background writer appends the lines to
/// <c>logs\pelbezo-yyyyMMdd.log</c>, so logging never blocks the UI and never throws. Before the log is initialized,
/// lines are kept in the queue and written once a folder is known.
/// </summary>
public static class Log
{
    private const int MaxQueued = 10_000;
    private static readonly ConcurrentQueue<string> _queue = new();
    private static readonly SemaphoreSlim _signal = new(0);
    private static readonly object _sync = new();
    private static readonly int _pid = Environment.ProcessId;
    private static string? _directory;
    private static Task? _writer;
    private static int _pending;
    private static LogLevel _minimum = LogLevel.Info;

    /// <summary>Points the log at <paramref name="logsDirectory"/> and starts the writer. Files older than 14 days
    /// are pruned. A folder that cannot be created leaves logging silent.</summary>
    public static void Initialize(string logsDirectory, LogLevel minimum)
    {
        try
        {
            Directory.CreateDirectory(logsDirectory);
            Prune(logsDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return;
        }

        lock (_sync)
        {
            _directory = logsDirectory;
            _minimum = minimum;
            _writer ??= Task.Run(WriteLoopAsync);
        }
        _signal.Release();
    }

    public static void Debug(string message, Exception? ex = null) => Write(LogLevel.Debug, message, ex);

    public static void Info(string message, Exception? ex = null) => Write(LogLevel.Info, message, ex);

    public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);

    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    /// <summary>Waits up to <paramref name="timeoutMilliseconds"/> for the queued lines to reach the file; used before
    /// the process exits or after a crash.</summary>
    public static void Flush(int timeoutMilliseconds)
    {
        if (_directory is null)
            return;
        _signal.Release();
        var deadline = Environment.TickCount64 + Math.Max(0, timeoutMilliseconds);
        while (Volatile.Read(ref _pending) > 0 && Environment.TickCount64 < deadline)
            Thread.Sleep(10);
    }

    private static void Write(LogLevel level, string? message, Exception? ex)
    {
        try
        {
            if (level < _minimum || _pending >= MaxQueued)
                return;
            _queue.Enqueue(FormatLine(level, message ?? "", ex));
            Interlocked.Increment(ref _pending);
            if (_directory is not null)
                _signal.Release();
        }
        catch (Exception)
        {
            // Logging must never take the caller down.
        }
    }

    private static string FormatLine(LogLevel level, string message, Exception? ex)
    {
        StringBuilder line = new(160);
        line.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)).Append(' ');
        line.Append(level switch
        {
            LogLevel.Debug => "DBG",
            LogLevel.Info => "INF",
            LogLevel.Warning => "WRN",
            _ => "ERR",
        });
        line.Append(" pid=").Append(_pid);
        line.Append(" tid=").Append(Environment.CurrentManagedThreadId);
        line.Append(" msg=\"").Append(message.Replace("\"", "'")).Append('"');
        if (ex != null)
        {
            line.Append(" error=").Append(ex.GetType().Name).Append(" detail=\"").Append(ex.Message.Replace("\"", "'")).Append('"');
            if (ex.StackTrace is { } stack)
                line.Append(Environment.NewLine).Append(stack);
        }
        return line.Append(Environment.NewLine).ToString();
    }

    private static async Task WriteLoopAsync()
    {
        while (true)
        {
            await _signal.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            if (_queue.IsEmpty || _directory is not { } directory)
                continue;
            StringBuilder batch = new();
            int count = 0;
            while (_queue.TryDequeue(out string? line))
            {
                batch.Append(line);
                count++;
            }
            try
            {
                string path = Path.Combine(directory, $"pelbezo-{DateTime.Now:yyyyMMdd}.log");
                using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(Encoding.UTF8.GetBytes(batch.ToString()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked or vanished log folder drops this batch; the next one tries again.
            }
            Interlocked.Add(ref _pending, -count);
        }
    }

    private static void Prune(string directory)
    {
        foreach (string path in Directory.EnumerateFiles(directory, "pelbezo-*.log"))
            try
            {
                if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
    }
}
