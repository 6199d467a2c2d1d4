using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Downloads;

/// <summary>
/// Asks Windows to shut down, sleep or hibernate once a queue or a download has finished. The caller
/// confirms with the user and flushes the download list first; this only carries the request out.
/// Elsewhere each request is refused (false), as there is no Windows to ask.
/// </summary>
public sealed class PowerActions
{
    /// <summary>False where hibernation is off (no hiberfil), so the choice is not offered.</summary>
    public bool CanHibernate => OperatingSystem.IsWindows() && IsPwrHibernateAllowed();

    /// <summary>
    /// Runs shutdown.exe, which holds the privilege a user needs to turn the computer off. With a delay,
    /// Windows shows its own notice and the user can still cancel it with "shutdown /a".
    /// </summary>
    /// <param name="force">Closes programs that hold unsaved work instead of waiting for them.</param>
    public async Task<bool> ShutdownAsync(bool force = false, TimeSpan? delay = null, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Warn("Shutting down is possible on Windows only");
            return false;
        }
        var seconds = (int)Math.Clamp((delay ?? TimeSpan.Zero).TotalSeconds, 0, 315_360_000);
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        info.ArgumentList.Add("/s");
        info.ArgumentList.Add("/t");
        info.ArgumentList.Add(seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (force) info.ArgumentList.Add("/f");
        try
        {
            using var process = Process.Start(info);
            if (process is null) return false;
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            if (process.ExitCode == 0) return true;
            Log.Warn("shutdown.exe refused with exit code " + process.ExitCode);
            return false;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn("shutdown.exe could not be started", ex);
            return false;
        }
    }

    /// <summary>Puts the computer to sleep. <paramref name="force"/> is passed on; Windows since Vista ignores it.</summary>
    public void Sleep(bool force) => Suspend(hibernate: false, force);

    /// <summary>Hibernates the computer (see <see cref="CanHibernate"/>).</summary>
    public void Hibernate(bool force) => Suspend(hibernate: true, force);

    /// <summary>Carries out a queue's completion action. Closing the app is the app's own business, so
    /// <see cref="CompletionAction.Exit"/> is refused here.</summary>
    public async Task<bool> PerformAsync(CompletionAction action, bool force = false, CancellationToken ct = default)
    {
        switch (action)
        {
            case CompletionAction.None:
                return true;
            case CompletionAction.Shutdown:
                return await ShutdownAsync(force, ct: ct).ConfigureAwait(false);
            case CompletionAction.Sleep:
                return Suspend(hibernate: false, force);
            case CompletionAction.Hibernate:
                return Suspend(hibernate: true, force);
            default:
                Log.Warn("'" + action + "' is not a power action; the app carries it out itself");
                return false;
        }
    }

    private static bool Suspend(bool hibernate, bool force)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Warn((hibernate ? "Hibernating" : "Sleeping") + " is possible on Windows only");
            return false;
        }
        if (SetSuspendState(hibernate, force, false)) return true;
        Log.Warn((hibernate ? "Hibernating" : "Sleeping") + " was refused", new Win32Exception(Marshal.GetLastWin32Error()));
        return false;
    }

    [SupportedOSPlatform("windows")]
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SetSuspendState([MarshalAs(UnmanagedType.I1)] bool hibernate,
        [MarshalAs(UnmanagedType.I1)] bool forceCritical, [MarshalAs(UnmanagedType.I1)] bool disableWakeEvent);

    [SupportedOSPlatform("windows")]
    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool IsPwrHibernateAllowed();
}
