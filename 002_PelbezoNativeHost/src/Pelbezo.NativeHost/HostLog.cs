/*
 * Appends one-line diagnostic records to a daily log file in a given directory, and disables
 * itself when that directory cannot be prepared. The constructor creates the directory and deletes
 * logs older than two weeks. Each Write call formats a timestamped, level-tagged line with the
 * process id and appends it under a lock. File errors during writing are swallowed.
 */
using System.Text;
using Pelbezo.Core.Util;

namespace Pelbezo.NativeHost;

/// <summary>
/// Minimal durable diagnostics for the standalone native-messaging process. Best effort only: browser capture must
/// not fail because the log directory is unavailable.
/// </summary>
internal sealed class HostLog
{
    /// <summary>
    /// Null means logging is off, and Write then drops every message.
    /// </summary>
    private readonly string? _directory;
    private readonly object _sync = new();
    private readonly int _pid = Environment.ProcessId;

    public LogLevel Minimum { get; init; } = LogLevel.Info;

    public HostLog(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            _directory = directory;
            // A failure here also reaches the catch below, so logging is turned off for this run.
            Prune(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _directory = null;
        }
    }

    public void Write(LogLevel level, string message, Exception? ex)
    {
        if (level < Minimum || _directory is null)
            return;

        StringBuilder line = new(160);
        line.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
        // Any level other than Debug, Info or Warning is tagged ERR.
        line.Append(level switch
        {
            LogLevel.Debug => "DBG",
            LogLevel.Info => "INF",
            LogLevel.Warning => "WRN",
            _ => "ERR",
        });
        line.Append(" pid=").Append(_pid);
        // Double quotes become single quotes so that the quoted msg and detail fields cannot be
        // cut short.
        line.Append(" msg=\"").Append(message.Replace("\"", "'")).Append('"');
        if (ex != null)
            line.Append(" error=").Append(ex.GetType().Name).Append(" detail=\"").Append(ex.Message.Replace("\"", "'")).Append('"');
        line.Append(Environment.NewLine);

        byte[] bytes = Encoding.UTF8.GetBytes(line.ToString());
        // The lock orders writes from one process. The sharing flags let other processes append to
        // or delete the same file while it is open.
        lock (_sync)
            try
            {
                // The file name uses the local date, but each line inside is stamped in UTC.
                string path = Path.Combine(_directory, $"nativehost-{DateTime.Now:yyyyMMdd}.log");
                using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes);
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
            }
    }

    private static void Prune(string directory)
    {
        foreach (string path in Directory.EnumerateFiles(directory, "nativehost-*.log"))
            try
            {
                // With a 14-day cutoff, a log last written 15 days ago is deleted. Files that
                // cannot be read or deleted are skipped.
                if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
    }
}
