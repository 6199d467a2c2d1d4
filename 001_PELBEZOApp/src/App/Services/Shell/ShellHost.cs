/*
 * Runs the desktop shell from static state: it builds the main window and view model once,
 * restores the saved layout before the window can show, and wires window, application and queue
 * events. Toasts, tray and drop target start at once for a hidden start, or else after the window
 * first renders. Public entry points reach the UI dispatcher: `Start`, `PrepareWindow` and
 * `Shutdown` wait for the UI thread, while show, toast, exit and toggle requests are queued
 * without waiting. Closing the window turns into hiding to the tray or a confirmed exit unless an
 * exit is under way. `ShutdownCore` tears everything down and clears the fields, so `Start` can
 * run again.
 */
using System.Windows;
using System.Windows.Threading;
using Pelbezo.App.Services.Downloads;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.Views;

using Pelbezo.Core;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Shell;

/// <summary>Owns the application UI: the main window, tray, toasts, drop target and window lifetime.</summary>
public static class ShellHost
{
    /// <summary>
    /// `_prepared` holds a window created early by `PrepareWindow`; `StartCore` takes it over and
    /// clears the field.
    /// </summary>
    private static MainWindow? _window, _prepared;
    private static MainViewModel? _vm;
    private static TrayService? _tray;
    private static ToastManager? _toasts;
    private static DropTargetController? _dropTarget;
    private static CoreServices? _core;
    private static DispatcherTimer? _layoutSaveTimer;
    private static DispatcherOperation? _startServicesOperation;
    /// <summary>
    /// Only Normal or Maximized is stored here, so showing a minimized window never restores it to
    /// Minimized.
    /// </summary>
    private static WindowState _stateBeforeMinimize = WindowState.Normal;
    /// <summary>
    /// `_exiting` lets `Closing` go through instead of being cancelled; `_shutDown` marks teardown
    /// as done and stops later show and start work.
    /// </summary>
    private static bool _exiting;
    private static bool _shutDown;

    /// <summary>
    /// Example: the window lost the foreground 300 ms before a tray click; 300 is below 700, so the
    /// click still hides it.
    /// </summary>
    internal const int TrayClickForegroundGraceMs = 700;
    /// <summary>When the window last lost the foreground; a tray click shortly after that still hides it.</summary>
    private static long _deactivatedAt = long.MinValue / 2;

    /// <summary>Replaces the default exit sequence when set.</summary>
    public static Action? ExitHandler { get; set; }

    /// <summary>Test hook: skip tray and toasts so an isolated window can be shown headless.</summary>
    internal static bool IsolatedForTests { get; set; }

    internal static ToastManager? Toasts => _toasts;
    internal static TrayService? Tray => _tray;
    public static MainViewModel? ViewModel => _vm;
    /// <summary>
    /// True only between a successful `StartCore` and `ShutdownCore`, which nulls `_window`.
    /// </summary>
    public static bool IsRunning => _window is not null && !_shutDown;

    public static void Start(CoreServices core, bool startHidden)
    {
        ArgumentNullException.ThrowIfNull(core);
        // `OnUi` returns silently when there is no dispatcher or it is shutting down, so this call
        // may do nothing.
        OnUi(() => StartCore(core, startHidden));
    }

    public static void PrepareWindow()
    {
        OnUi(() =>
        {
            // Repeated calls, or calls after startup, create no second window.
            if (_prepared is null && _window is null)
            {
                _prepared = new MainWindow();
                // Not shown here: startup restores it at the saved bounds before it is ever visible.
            }
        });
    }

    public static void ShowMainWindow() => OnUiAsync(ShowMainWindowCore);

    public static void ShowToastCompleted(Guid downloadId)
        => OnUiAsync(() => _toasts?.ShowCompleted(downloadId));

    public static void ShowToastFailed(Guid downloadId)
        => OnUiAsync(() => _toasts?.ShowFailed(downloadId));

    public static void PlayCompletionSound()
        => OnUiAsync(() => _toasts?.PlayCompletionSoundAlone());

    public static void Shutdown() => OnUi(ShutdownCore);

    public static void RequestExit()
    {
        OnUiAsync(() =>
        {
            // Set before the handler runs, so a `Closing` raised by the exit is not cancelled or
            // turned into a hide.
            _exiting = true;
            if (ExitHandler is { } handler) { handler(); }
            else
            {
                ShutdownCore();
                System.Windows.Application.Current?.Shutdown();
            }
        });
    }

    public static void ToggleDropTarget() => OnUiAsync(() => _dropTarget?.Toggle());

    private static void StartCore(CoreServices core, bool startHidden)
    {
        // A second `Start` while running is ignored.
        if (_window is not null) { return; }

        _core = core;
        _exiting = _shutDown = false;
        // The window is read through a lambda because `_window` is only assigned further down.
        var interactions = new ShellInteractions(() => _window, () => _dropTarget?.Toggle(), RequestExit, core.Downloads);

        var vm = new MainViewModel(MainServices.FromCore(core, AppHost.State), interactions);
        var window = _prepared ?? new MainWindow();
        _prepared = null;

        // Everything is placed before the window can ever be shown.
        MainWindowLayout.Restore(window, core.Settings.Current.Window);
        // A window restored as Minimized maps to Normal here.
        _stateBeforeMinimize = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;

        window.DataContext = vm;
        _vm = vm;
        _window = window;
        AppHost.MainWindow = window;

        if (System.Windows.Application.Current is { } app)
        {
            app.MainWindow = window;
            // Both subscriptions are removed again in `ShutdownCore`.
            app.Exit += OnApplicationExit;
            app.SessionEnding += OnSessionEnding;
        }

        window.Closing += OnMainWindowClosing;
        window.IsVisibleChanged += (_, _) => UpdateViewVisibility();
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState != WindowState.Minimized) { _stateBeforeMinimize = window.WindowState; }
            UpdateViewVisibility();
        };
        window.LayoutChanged += (_, _) => ScheduleLayoutSave();

        if (IsolatedForTests)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Places the test window far off-screen so a headless run shows nothing visible.
            window.Left = window.Top = -10000;
            window.ShowActivated = false;
        }

        core.Queues.QueueCompleted += OnQueueCompleted;
        // `ToggleMainWindow` reads this tick count to judge the tray-click grace period.
        window.Deactivated += (_, _) => _deactivatedAt = Environment.TickCount64;

        // Acts as a one-second debounce: each layout change restarts it, and `SaveLayoutNow` stops
        // it.
        _layoutSaveTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => SaveLayoutNow(), window.Dispatcher);

        if (startHidden)
        {
            vm.IsViewVisible = false;
            StartServices(core, vm, interactions);
            ShowTrayIcon();
        }
        else
        {
            // The services and the tray icon start once the window has painted.
            EventHandler? onRendered = null;
            // The handler unsubscribes itself so it runs on the first render only. The checks skip
            // the work if the shell shut down or restarted with another window meanwhile.
            onRendered = (_, _) =>
            {
                window.ContentRendered -= onRendered;
                if (_shutDown || !ReferenceEquals(_window, window)) { return; }
                // Background priority defers service start behind pending rendering work. The
                // operation is kept so `ShutdownCore` can abort it before it runs.
                _startServicesOperation = window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    _startServicesOperation = null;
                    // Checked again because shutdown can happen between queueing and running.
                    if (_shutDown || !ReferenceEquals(_window, window)) { return; }
                    StartServices(core, vm, interactions);
                    ShowTrayIcon();
                });
            };
            window.ContentRendered += onRendered;
            window.Show();
        }

        Log.Info(startHidden ? "Shell started in the notification area" : "Shell started");
    }

    private static void StartServices(CoreServices core, MainViewModel vm, ShellInteractions interactions)
    {
        // `ShowQueueCore` lets a queue toast open the window on that queue.
        _toasts = new ToastManager(core.Downloads, core.Settings, interactions, ShowMainWindowCore, ShowQueueCore);
        if (IsolatedForTests)
        {
            // Never touch the real taskbar work area in headless runs.
            var offscreen = new System.Windows.Rect(-10000, -10000, 1600, 900);
            _toasts.WorkArea = () => offscreen;
            _toasts.Mode = () => NotifyMode.Full;
            _toasts.PlaySound = () => { };
        }

        _tray = new TrayService(vm, ShowMainWindowCore, ToggleMainWindow);
        _dropTarget = new DropTargetController(vm, core.Settings, ShowMainWindowCore);
        _dropTarget.RestoreFromSettings();
    }

    private static void ShowTrayIcon()
    {
        if (IsolatedForTests) { return; }
        _tray?.Show();
    }

    private static void ShowMainWindowCore()
    {
        var window = _window;
        if (window is null || _shutDown) { return; }
        if (!window.IsVisible) { window.Show(); }
#pragma warning disable WPF0020 // restores the state the window had before it was minimized
        // Returns a minimized window to Normal or Maximized, whichever it had before.
        if (window.WindowState == WindowState.Minimized) { window.WindowState = _stateBeforeMinimize; }
#pragma warning restore WPF0020
        if (IsolatedForTests) { return; }
        window.Activate();
        // Setting `Topmost` on and then off raises the window above others without leaving it
        // pinned on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private static void ToggleMainWindow()
    {
        var window = _window;
        if (window is null) { return; }
        if (ShouldHideOnTrayClick(
            window.IsVisible,
            window.WindowState == WindowState.Minimized,
            window.IsActive,
            Environment.TickCount64 - _deactivatedAt))
        {
            HideToTray();
        }
        else { ShowMainWindowCore(); }
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so an active window alone is enough. Example: visible,
    /// not minimized, inactive, 300 ms since deactivation gives hide; at 700 ms or more, a show.
    /// The initial `long.MinValue / 2` yields a huge positive difference, so a window that never
    /// lost focus is shown.
    /// </summary>
    internal static bool ShouldHideOnTrayClick(
        bool visible, bool minimized, bool active, long msSinceDeactivated)
        => visible && !minimized && (active || msSinceDeactivated >= 0 && msSinceDeactivated < TrayClickForegroundGraceMs);

    private static void ShowQueueCore(string queueId)
    {
        ShowMainWindowCore();
        _vm?.SelectQueue(queueId);
    }

    private static void HideToTray()
    {
        var window = _window;
        if (window is null) { return; }
        // The layout is saved before hiding, while the window still has its current bounds.
        SaveLayoutNow();
        window.Hide();
    }

    private static void UpdateViewVisibility()
    {
        if (_window is { } w && _vm is { } v)
        {
            // Hidden and minimized both count as not visible to the view model.
            v.IsViewVisible = w.IsVisible && w.WindowState != WindowState.Minimized;
        }
    }

    private static void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The layout is saved even when the close is cancelled below.
        SaveLayoutNow();
        if (_exiting || _shutDown) { return; }
        e.Cancel = true;
        // With no settings available it defaults to hiding to the tray.
        if (_core?.Settings.Current.General.CloseToTray ?? true) { HideToTray(); }
        else
        {
            // The exit confirmation runs after the `Closing` handler returns. An accepted exit
            // goes through `RequestExit`, which sets `_exiting` so the next `Closing` is allowed.
            _window?.Dispatcher.BeginInvoke(() =>
            {
                if (!_shutDown && (_vm?.ConfirmExit() ?? true)) { RequestExit(); }
            });
        }
    }

    private static void ScheduleLayoutSave()
    {
        if (_layoutSaveTimer is null) { return; }
        // Stop then Start resets the interval, so only the last change in a burst triggers a save.
        _layoutSaveTimer.Stop();
        _layoutSaveTimer.Start();
    }

    private static void SaveLayoutNow()
    {
        _layoutSaveTimer?.Stop();
        var window = _window;
        // Before startup or after shutdown there is nothing to save.
        if (window is null || _core is null || _vm is null) { return; }
        try
        {
            MainWindowLayout.Save(window, _core.Settings.Current.Window);
            _vm.RequestSave();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Log.Warn("Saving the window layout failed", ex);
        }
    }

    private static void OnQueueCompleted(QueueDefinition queue, CompletionAction action)
    {
        // The event can arrive from any thread, so the toast is queued onto the UI dispatcher.
        PostUi(() => _toasts?.ShowQueueFinished(queue));
    }

    private static void OnApplicationExit(object sender, ExitEventArgs e) => ShutdownCore();

    private static void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        // Once the session end is not cancelled, closing the window is allowed rather than hidden
        // to the tray.
        if (!e.Cancel) { _exiting = true; }
    }

    private static void ShutdownCore()
    {
        // Runs once: a repeat call, or a call before startup, returns here.
        if (_shutDown || _window is null) { return; }
        _shutDown = true;
        _exiting = true;
        // Stops a queued service start from running after teardown.
        _startServicesOperation?.Abort();
        _startServicesOperation = null;

        SaveLayoutNow();
        if (_core is not null) { _core.Queues.QueueCompleted -= OnQueueCompleted; }
        if (System.Windows.Application.Current is { } app)
        {
            app.Exit -= OnApplicationExit;
            app.SessionEnding -= OnSessionEnding;
            if (ReferenceEquals(app.MainWindow, _window)) { app.MainWindow = null; }
        }

        _layoutSaveTimer?.Stop();
        _dropTarget?.Dispose();
        _toasts?.Dispose();
        _tray?.Dispose();
        // Unsubscribed before `_window.Close()` so the close below is neither cancelled nor saved
        // twice.
        _window.Closing -= OnMainWindowClosing;

        if (System.Windows.Application.Current is { } appNow)
        {
            // `ToArray` snapshots the list because closing windows changes `Windows` during the
            // loop.
            foreach (var w in appNow.Windows.OfType<System.Windows.Window>().Where(w => !ReferenceEquals(w, _window)).ToArray())
            {
                try { w.Close(); }
                catch (InvalidOperationException ex) { Log.Warn("A window could not be closed at shutdown", ex); }
            }
        }

        _window.Close();
        _vm?.Dispose();
        if (ReferenceEquals(AppHost.MainWindow, _window)) { AppHost.MainWindow = null; }

        _dropTarget = null;
        _toasts = null;
        _tray = null;
        _prepared = null;
        _vm = null;
        _window = null;
        _core = null;

        Log.Info("Shell stopped");
    }

    private static void PostUi(Action action)
    {
        try
        {
            var dispatcher = AppHost.UiDispatcher;
            // Work is dropped silently if the dispatcher is shutting down or unavailable.
            if (!dispatcher.HasShutdownStarted) { dispatcher.BeginInvoke(DispatcherPriority.Normal, action); }
        }
        catch (InvalidOperationException) { }
    }

    // Runs the action inline on the UI thread; from any other thread it is queued without waiting.
    private static void OnUiAsync(Action action)
    {
        Dispatcher dispatcher;
        try { dispatcher = AppHost.UiDispatcher; }
        catch (InvalidOperationException) { return; }
        // Running inline on the UI thread avoids a round trip and keeps the action in order with
        // the caller's other work.
        if (dispatcher.CheckAccess()) { action(); }
        else { PostUi(action); }
    }

    private static void OnUi(Action action)
    {
        Dispatcher dispatcher;
        try { dispatcher = AppHost.UiDispatcher; }
        catch (InvalidOperationException) { return; }
        // Unlike `OnUiAsync`, this refuses work once dispatcher shutdown has begun.
        if (dispatcher.HasShutdownStarted) { return; }
        if (dispatcher.CheckAccess()) { action(); }
        else { dispatcher.Invoke(action); }
    }
}
