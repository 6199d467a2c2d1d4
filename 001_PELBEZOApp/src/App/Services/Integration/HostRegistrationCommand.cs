using System;
using System.IO;
using System.Security;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The --register-host / --unregister-host command: the app is its own native
/// registration helper, so the installer (or a source-built install) can register the
/// native messaging host without compiling a second binary.
/// </summary>
internal static class HostRegistrationCommand {
    /// <summary>
    /// Returns the process exit code: 0 on success, 1 on an I/O, access, security or argument
    /// failure. Any other exception propagates. With no exeDir, the app's own directory is
    /// registered.
    /// </summary>
    public static int Run(bool register, AppPaths paths, string? exeDir = null) {
        var dir = exeDir ?? AppPaths.AppDir;
        // Logging starts before the try so that a registration failure can still be logged.
        Log.Initialize(paths.LogsDir, LogLevel.Info);
        try {
            var registration = new BrowserRegistration(paths);
            if (register) {
                registration.Register(dir);
                Log.Info($"--register-host: native messaging host registered for {Path.GetFullPath(dir)}");
            } else {
                registration.Unregister(dir);
                Log.Info($"--unregister-host: native messaging host removed for {Path.GetFullPath(dir)}");
            }
            return 0;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                         or SecurityException or ArgumentException) {
            Log.Error(register ? "--register-host failed" : "--unregister-host failed", ex);
            return 1;
        } finally {
            // Runs on success and on failure so the logged lines are flushed before the command
            // returns, with a bounded wait.
            Log.Flush(2000);
        }
    }
}
