using System.Diagnostics;
using System.Windows;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>
/// Says that PELBEZO ran into a problem and asks what now: continue, restart or close. The details
/// (the whole exception chain) fold out, can be copied for a bug report, and the log opens from it.
/// </summary>
internal partial class CrashWindow : Controls.PelbezoWindow
{
    public CrashWindow()
    {
        InitializeComponent();
    }

    /// <summary>Folds the details out.</summary>
    internal void ExpandDetails() => Details.IsExpanded = true;

    /// <summary>
    /// Shows the report modally and returns the choice. Closing the window continues when the app
    /// can go on, and closes it otherwise.
    /// </summary>
    public static CrashChoice Show(CrashReport report, Window? owner = null)
    {
        var choice = report.CanContinue ? CrashChoice.Continue : CrashChoice.Close;
        var window = new CrashWindow();
        window.DataContext = new CrashViewModel(report, chosen =>
        {
            choice = chosen;
            window.Close();
        }, CopyText, OpenLog, null);
        if (owner is { IsVisible: true })
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
        return choice;
    }

    private static void CopyText(string text)
    {
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            // Another program holds the clipboard for a moment.
            Log.Warn("The crash report could not be copied", ex);
        }
    }

    private static void OpenLog(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn("The log could not be opened", ex);
        }
    }
}
