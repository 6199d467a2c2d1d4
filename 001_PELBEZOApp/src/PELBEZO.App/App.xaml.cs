using System.Diagnostics;
using System.Windows;
using Pelbezo.App.DesignTools;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App;

/// <summary>
/// The WPF application and its start. A design tool runs in place of the app; the host
/// registration switches do their work and exit; otherwise a second copy hands its command line
/// to the running one and exits, and the first copy starts AppRuntime, which owns everything else.
/// </summary>
public partial class App : Application
{
    /// <summary>Set by DesignToolsHost: runs in place of the normal start; its result is the exit code.</summary>
    public Func<App, Task<int>>? DesignToolStartup { get; init; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var stopwatch = Stopwatch.StartNew();
        if (DesignToolStartup is { } tool)
        {
            Shutdown(await tool(this));
            return;
        }
        if (DesignToolsHost.TryRun(e.Args, out var toolExit))
        {
            Shutdown(toolExit);
            return;
        }

        var launch = LaunchOptions.Parse(e.Args, Environment.GetEnvironmentVariable);
        var paths = new AppPaths();
        if (launch.RegisterHost || launch.UnregisterHost)
        {
            Shutdown(HostRegistrationCommand.Run(launch.RegisterHost, paths));
            return;
        }

        Log.Initialize(paths.LogsDir, LogLevel.Info);
        Log.Info($"PELBEZO {Pelbezo.Core.Product.Version} starting" + (launch.Headless ? " (headless)" : ""));
        // The hand-over runs off the UI thread: it waits on the pipe, and the mutex gets a thread of its own.
        var instance = await Task.Run(() => SingleInstance.StartAsync(launch.MutexName, launch.PipeName, launch.Arguments));
        if (instance is null)
        {
            Log.Flush(2000);
            Shutdown(0);
            return;
        }

        // Warms WPF's rendering on a thread of its own while the core starts; AppRuntime ends it at the first frame.
        if (!launch.Headless)
            RenderWarmup.Start();
        var runtime = new AppRuntime(launch, paths, instance, stopwatch);
        Exit += (_, _) => runtime.OnApplicationExit();
        SessionEnding += (_, args) => runtime.OnSessionEnding(args.ReasonSessionEnding);
        runtime.StartEarly();
        await runtime.StartAsync(this);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        // The generated Main returns nothing: the process ends with the code Shutdown was given.
        Environment.ExitCode = e.ApplicationExitCode;
    }
}
