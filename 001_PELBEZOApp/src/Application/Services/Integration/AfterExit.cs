using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Runs something once this instance has exited.
///
/// The waiting and the follow-up are done by a separate Windows PowerShell process,
/// so nothing of this one has to stay alive for it. It is Windows PowerShell rather
/// than PowerShell 7 on purpose — pwsh is optional.
/// </summary>
internal static class AfterExit
{
    /// <summary>
    /// Passed to Wait-Process in whole seconds. When it runs out, the script goes on and starts the
    /// program anyway, so the caller has to exit well within it.
    /// </summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(60);

    /// <summary>The script. Every value in it is written as a PowerShell string
    /// literal.</summary>
    internal static string Script(int processId, string program, IReadOnlyList<string> arguments, string? thenStart = null)
    {
        // Wait-Process errors are silenced: a process that is already gone, or a timeout, still
        // leads to the launch, while 'Stop' aborts on any later failure.
        var script = new StringBuilder()
            .Append("$ErrorActionPreference = 'Stop'; ")
            .Append("Wait-Process -Id ").Append(processId.ToString(CultureInfo.InvariantCulture))
            .Append(" -Timeout ").Append(((int)MaxWait.TotalSeconds).ToString(CultureInfo.InvariantCulture))
            .Append(" -ErrorAction SilentlyContinue; ")
            .Append("$p = Start-Process -FilePath ").Append(Literal(program));

        // All arguments go as one pre-quoted command-line string. With none, the parameter is left
        // out rather than given an empty string.
        if (arguments.Count > 0)
            script.Append(" -ArgumentList ").Append(Literal(string.Join(' ', arguments.Select(Quoted))));

        // Without a follow-up the script does not wait for the program; $p is then unused.
        if (thenStart is null)
            return script.Append(" -PassThru").ToString();

        // The next program starts only once the first one exited cleanly — a failure
        // must not be hidden behind a fresh launch.
        return script.Append(" -PassThru -Wait; ")
            .Append("if ($p.ExitCode -eq 0) { Start-Process -FilePath ").Append(Literal(thenStart)).Append(" }")
            .ToString();
    }

    /// <summary>
    /// Starts the script detached. Returns false when Windows PowerShell itself could
    /// not be started.
    /// </summary>
    public static bool Run(string script)
    {
        // -EncodedCommand takes the script as Base64 of its UTF-16 LE text, so nothing
        // in it needs escaping on the command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        // A full path to Windows PowerShell rather than the bare name, so a
        // powershell.exe lying in the current directory is never the one started.
        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

        try
        {
            // Disposing frees only this side's process handle; the started process keeps running.
            using var _ = Process.Start(new ProcessStartInfo
            {
                FileName = powershell,
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass " +
                    "-EncodedCommand " + encoded,
                UseShellExecute = false,
                CreateNoWindow = true,
                // Not inheriting this process's current directory.
                WorkingDirectory = Path.GetTempPath(),
            });
            // True means only that Windows PowerShell started, not that the script succeeded.
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Only these start failures are turned into false; any other exception propagates.
            Log.Warn("Windows PowerShell could not be started", ex);
            return false;
        }
    }

    public static bool Restart(string exe, IReadOnlyList<string> arguments)
    {
        // The script waits on this process's own id, so the new instance starts once this one is
        // gone.
        var ok = Run(Script(Environment.ProcessId, exe, arguments));
        if (ok)
            Log.Info("PELBEZO starts again once this instance has closed");

        return ok;
    }

    /// <summary>One argument as the started program's command line reads it back: quoted,
    /// with the backslashes before a quote doubled, when it is empty or holds a space or a quote.</summary>
    private static string Quoted(string arg)
    {
        // An empty argument must still become "" or it would disappear from the command line.
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            return arg;

        var quoted = new StringBuilder(arg.Length + 2).Append('"');
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes count only before a quote. For a\"b, the one backslash becomes three
            // plus the quote: "a\\\"b".
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            quoted.Append(c);
        }

        // Trailing backslashes are doubled so the closing quote is not escaped: C:\my dir\ becomes
        // "C:\my dir\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>A PowerShell string literal — every character PowerShell takes for a
    /// single quote is doubled, so no interpolation, no variable read and no
    /// subexpression can be smuggled through one of the values this is used for.</summary>
    private static string Literal(string s)
    {
        var literal = new StringBuilder(s.Length + 2).Append('\'');
        foreach (var c in s)
        {
            // Each quote character is doubled: it's becomes 'it''s'.
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
                literal.Append(c);
            literal.Append(c);
        }

        return literal.Append('\'').ToString();
    }
}
