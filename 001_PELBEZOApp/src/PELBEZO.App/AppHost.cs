using System.Windows;
using System.Windows.Threading;
using Pelbezo.App.Services;
using Pelbezo.Core;

namespace Pelbezo.App;

/// <summary>
/// What the running application shares with the windows and view models it creates: AppRuntime
/// fills it in while it starts (the dispatcher first, the core services once they are up), and
/// ShellHost names the main window once it exists.
/// </summary>
public static class AppHost
{
    private static CoreServices? _core;
    private static Dispatcher? _dispatcher;

    /// <summary>The core services. Throws before AppRuntime has started them.</summary>
    public static CoreServices Core
    {
        get => _core ?? throw new InvalidOperationException("The core services have not started yet.");
        set => _core = value;
    }

    /// <summary>The application-wide browser-extension state, for the app's whole life.</summary>
    public static AppState State { get; } = new();

    /// <summary>The UI thread's dispatcher. Throws before AppRuntime has started on it.</summary>
    public static Dispatcher UiDispatcher
    {
        get => _dispatcher ?? throw new InvalidOperationException("The application has not started yet.");
        set => _dispatcher = value;
    }

    /// <summary>The main window while the shell shows it; null before and after.</summary>
    public static Window? MainWindow { get; set; }
}
