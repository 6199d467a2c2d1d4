using System;
using System.IO;
using System.Threading.Tasks;
using Pelbezo.App.Localization;
using Pelbezo.App.Themes;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// Design-time tool modes, gated behind command-line switches. With no switches this is inert,
/// so ordinary launches never touch WPF or Application.Run.
/// </summary>
public static class DesignToolsHost
{
    /// <summary>Runs a design-time tool when a tool switch is present.</summary>
    /// <returns><c>true</c> when a tool ran; <paramref name="exitCode"/> is its result.</returns>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;

        SnapshotOptions? snapshot;
        try
        {
            snapshot = SnapshotOptions.TryParse(args);
        }
        catch (ArgumentException ex)
        {
            exitCode = WriteUsageError(ex.Message);
            return true;
        }
        if (snapshot is not null)
        {
            Pelbezo.App.Controls.Motion.Disable();
            exitCode = RunApp(app => SnapshotRunner.RunAsync(app, snapshot));
            return true;
        }

        int brandIndex = Array.FindIndex(args, static a => string.Equals(a, "--export-brand", StringComparison.OrdinalIgnoreCase));
        if (brandIndex >= 0)
        {
            if (brandIndex + 1 >= args.Length)
            {
                exitCode = WriteUsageError("--export-brand requires an output directory.");
                return true;
            }
            string dir = Path.GetFullPath(args[brandIndex + 1]);
            exitCode = RunApp(_ => BrandExporter.ExportAsync(dir));
            return true;
        }

        if (Array.Exists(args, static a => string.Equals(a, "--design", StringComparison.OrdinalIgnoreCase)))
        {
            string theme = Value(args, "--theme") ?? "system";
            string lang = Value(args, "--lang") ?? "auto";
            exitCode = RunApp(app => RunDesignPreviewAsync(app, theme, lang));
            return true;
        }

        return false;
    }

    /// <summary>Builds the application, runs <paramref name="body"/> with it, and exits.</summary>
    private static int RunApp(Func<App, Task<int>> body)
    {
        if (System.Windows.Application.Current is App running)
        {
            // App.xaml's generated Main already runs the App: the tool runs in a nested frame of its dispatcher.
            var task = body(running);
            var frame = new System.Windows.Threading.DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            return task.GetAwaiter().GetResult();
        }
        var app = new App { DesignToolStartup = body };
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>
    /// Live design-time preview: the real main window showing a populated dashboard, with the
    /// preview simulation running. Completes when the window is closed.
    /// </summary>
    private static Task<int> RunDesignPreviewAsync(App app, string theme, string lang)
    {
        ThemeManager.Initialize(ThemeManager.ParseMode(theme), watchSystem: false);
        LocalizationManager.Initialize(lang);

        var vm = Pelbezo.App.ViewModels.Design.DesignMainViewModel.CreatePopulated();
        var window = new Pelbezo.App.Views.MainWindow { DataContext = vm };
        var done = new TaskCompletionSource<int>();
        window.Closed += (_, _) => { vm.Dispose(); done.TrySetResult(0); };

        app.MainWindow = window;
        window.Show();
        vm.StartSimulation();
        return done.Task;
    }

    private static string? Value(string[] args, string flag)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    private static int WriteUsageError(string message)
    {
        try
        {
            File.WriteAllText(
                Path.Combine(Path.GetTempPath(), "pelbezo-designtools-error.txt"),
                message + Environment.NewLine +
                "Usage: PELBEZO.exe --snapshot <outDir> [--theme light|dark|both] [--lang en|ar|both] [--scale 1,1.5] [--only name*]" + Environment.NewLine +
                "       PELBEZO.exe --export-brand <outDir>" + Environment.NewLine +
                "       PELBEZO.exe --design [--theme light|dark|system] [--lang en|ar|auto]");
        }
        catch (IOException) { } // unwritable TEMP — the exit code is the result
        catch (UnauthorizedAccessException) { } // same; never hide a usage error behind a crash
        return 64;
    }
}
