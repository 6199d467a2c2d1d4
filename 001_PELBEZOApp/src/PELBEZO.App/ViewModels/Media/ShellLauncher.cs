using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>Opens a target through the shell, such as a web page in the default browser.</summary>
internal static class ShellLauncher
{
    public static void Open(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warn($"Could not open {target}: {ex.Message}");
        }
    }
}
