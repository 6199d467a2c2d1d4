using System.Diagnostics;
using System.Text;

namespace Pelbezo.Core.Media;

/// <summary>
/// Runs yt-dlp once and collects what it says: standard output line by line (JSON dumps, progress lines)
/// and its error lines, which become a typed <see cref="MediaError"/> when it fails. Cancelling kills it.
/// </summary>
internal static class YtDlpProcess
{
    /// <summary>The outcome of one run. <see cref="Output"/> holds standard output unless lines were handed to a callback.</summary>
    internal sealed record Result(int ExitCode, string Output, IReadOnlyList<string> Errors);

    public static async Task<Result> RunAsync(string exe, IEnumerable<string> args, Action<string>? onLine, CancellationToken ct)
    {
        var start = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // yt-dlp is Python: without these a title outside the console code page fails to print on Windows.
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        start.Environment["PYTHONUTF8"] = "1";
        foreach (var arg in args) start.ArgumentList.Add(arg);

        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException("yt-dlp did not start");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new MediaError(MediaErrorReason.ComponentsMissing, "yt-dlp could not be started: " + ex.Message, null).ToException();
        }

        using (process)
        await using (ct.Register(() => Kill(process)))
        {
            var output = new StringBuilder();
            var errors = new List<string>();
            var readOut = Task.Run(async () =>
            {
                while (await process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
                {
                    if (onLine is null) output.Append(line).Append('\n');
                    else onLine(line);
                }
            }, CancellationToken.None);
            var readErr = Task.Run(async () =>
            {
                while (await process.StandardError.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
                {
                    lock (errors) errors.Add(line);
                }
            }, CancellationToken.None);
            await Task.WhenAll(readOut, readErr).ConfigureAwait(false);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return new Result(process.ExitCode, output.ToString(), errors);
        }
    }

    /// <summary>The failure a run ended with: its last "ERROR:" line classified, else the last words it wrote.</summary>
    public static Exception Failure(Result result)
    {
        var error = result.Errors.LastOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal));
        if (error is not null) return MediaErrors.FromYtDlp(error).ToException();
        var tail = result.Errors.LastOrDefault(l => l.Trim().Length > 0)?.Trim();
        return new MediaError(MediaErrorReason.Generic, $"yt-dlp stopped with exit code {result.ExitCode}" + (tail is null ? "." : ": " + tail), tail).ToException();
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            Util.Log.Debug("yt-dlp had already ended when it was cancelled: " + ex.Message);
        }
    }
}
