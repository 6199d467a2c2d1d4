using System.Runtime.Versioning;
using Microsoft.Win32;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// The <c>pelbezo:</c> link handler: the user's classes key that makes Windows start PELBEZO with
/// <c>--protocol "link"</c>. Only Windows has it; elsewhere nothing is registered.
/// </summary>
public sealed class ProtocolRegistration
{
    private const string ClassKey = @"Software\Classes\pelbezo";

    /// <summary>Writes whatever part of the handler is missing or points at another copy. True when something was repaired.</summary>
    public bool EnsureRegistered(string exePath)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return EnsureWindows(Path.GetFullPath(exePath));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Warn("Registering the pelbezo: link handler failed", ex);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool EnsureWindows(string exePath)
    {
        var wanted = new (string Key, string? Name, string Value)[]
        {
            (ClassKey, null, "URL:PELBEZO link"),
            (ClassKey, "URL Protocol", ""),
            (ClassKey + @"\DefaultIcon", null, $"\"{exePath}\",0"),
            (ClassKey + @"\shell\open\command", null, $"\"{exePath}\" {AppCommandLine.ProtocolSwitch} \"%1\""),
        };
        var repaired = false;
        foreach (var (path, name, value) in wanted)
        {
            using var key = Registry.CurrentUser.CreateSubKey(path, writable: true);
            if (string.Equals(key.GetValue(name) as string, value, StringComparison.Ordinal)) continue;
            key.SetValue(name, value, RegistryValueKind.String);
            repaired = true;
        }
        return repaired;
    }
}
