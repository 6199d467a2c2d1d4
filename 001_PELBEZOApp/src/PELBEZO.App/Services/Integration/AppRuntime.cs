using System.Windows;
using System.Windows.Threading;
using Pelbezo.App.Localization;
using Pelbezo.App.Services.Integration.Ui;
using Pelbezo.App.Themes;
using Pelbezo.App.Views;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The application's composition root. StartEarly, called from App.OnStartup, starts creating
/// the core services on a background task and opens the single pipe. StartAsync then installs
/// the crash handling, applies the theme and language, builds the shell and, once the first
/// window is up, starts the remaining services: notifications, queue completion, clipboard
/// monitoring, updates, background work and the per-user registrations.
///
/// Exit paths converge on ShutdownAsync, OnApplicationExit or OnSessionEnding, which stop the
/// UI services and release the core services exactly once.
/// </summary>
internal sealed class AppRuntime
{
    /// <summary>The instance the application is running. Set by StartEarly.</summary>
    public static AppRuntime? Current { get; private set; }

    private readonly LaunchOptions _launch;
    private readonly AppPaths _paths;
    private readonly SingleInstance _instance;
    private readonly System.Diagnostics.Stopwatch _clock;

    private IpcServer? _ipc;
    private Task<CoreServices>? _coreTask;
    private CoreServices? _core;
    private App? _app;
    private IUiDispatcher? _dispatcher;
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult on the dispatcher thread does not resume
    /// waiting pipe requests inline on that thread. Requests that arrive before StartAsync
    /// publishes the handler wait on this task.
    /// </summary>
    private readonly TaskCompletionSource<IntegrationHandler> _handler =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IAppUi _ui = new ShellAppUi();
    private DownloadFlowCore? _flow;
    private ExtensionBridge? _bridge;
    private AppStateStore? _store;
    private NotificationRouter? _router;
    private QueueCompletionHandler? _queues;
    private ClipboardMonitor? _clipboard;
    private BackgroundServices? _background;
    private RegistrationSync? _registration;
    private Task<SchedulerSystemEvents>? _schedulerEvents;
    private Task? _shutdown;
    private readonly GrabLinksAssembler _grab = new();
    private readonly object _gate = new();
    private readonly List<Action> _afterRelease = [];
    private string? _captureJson;
    private volatile bool _startupComplete;
    private volatile bool _stopping;
    private bool _pipeUnavailable;
    private int _cleanedUp;
    private bool _restart;
    private bool _firstRun;

    public AppRuntime(LaunchOptions launch, AppPaths paths, SingleInstance instance,
        System.Diagnostics.Stopwatch clock)
    {
        _launch = launch;
        _paths = paths;
        _instance = instance;
        _clock = clock;
    }

    /// <summary>True once the first window has been created.</summary>
    public bool StartupComplete => _startupComplete;

    /// <summary>
    /// Evaluated on every access, so the file name follows the current local date.
    /// </summary>
    private string LogFile => Path.Combine(_paths.LogsDir, $"pelbezo-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>
    /// Called from App.OnStartup before the shell exists: creates the core services on a
    /// background task and opens the single pipe. A taken pipe is not fatal; it is remembered
    /// and reported once the main window is up.
    /// </summary>
    public void StartEarly()
    {
        Current = this;
        // Read before CreateAsync writes the settings.json defaults.
        _firstRun = !File.Exists(_paths.SettingsFile);
        // Core creation runs on the thread pool so App.OnStartup is not blocked.
        _coreTask = Task.Run(() => CoreServices.CreateAsync(_paths));
        var server = new IpcServer(_launch.PipeName, HandleIpcAsync);
        server.ClientDisconnected += OnClientDisconnected;
        try
        {
            server.Start();
            _ipc = server;
            Log.Info($"Startup timing: pipe open at {_clock.ElapsedMilliseconds} ms");
        }
        catch (IpcServerUnavailableException ex)
        {
            // Another process owns the pipe.
            _pipeUnavailable = true;
            Log.Error("Another process owns PELBEZO's pipe; browser integration and second-instance " +
                "hand-over are unavailable", ex);
        }
    }

    /// <summary>True when another process owned the pipe this instance tried to open.</summary>
    internal bool PipeUnavailable => _pipeUnavailable;

    private async Task<IpcResponse> HandleIpcAsync(IpcRequest request, IpcConnection connection,
        CancellationToken ct)
    {
        // Once stopping, new requests are refused without waiting for the handler.
        if (_stopping)
            return IpcResponse.Failure(request.Id, "stopping");
        IntegrationHandler handler;
        // A timeout after IntegrationHandler.StartupWait answers "starting". Cancellation of ct is
        // not caught and propagates to the pipe server.
        try { handler = await _handler.Task.WaitAsync(IntegrationHandler.StartupWait, ct).ConfigureAwait(false); }
        catch (TimeoutException) { return IpcResponse.Failure(request.Id, "starting"); }
        return await handler.HandleAsync(request, connection, ct).ConfigureAwait(false);
    }

    private void OnClientDisconnected(IpcConnection connection)
    {
        _bridge?.OnDisconnected(connection);
        _grab.Forget(connection.Id);
    }

    // ----- the single dispatcher-posted startup -----

    /// <summary>Completes start-up on the dispatcher thread: builds the shell, then starts the remaining services.</summary>
    public async Task StartAsync(App app)
    {
        _app = app;
        var dispatcher = new WpfUiDispatcher(app.Dispatcher);
        _dispatcher = dispatcher;
        AppHost.UiDispatcher = app.Dispatcher;
        _ui = _launch.Headless
            ? new HeadlessAppUi(Path.Combine(_paths.LogsDir, "headless-ui.jsonl"))
            : new ShellAppUi();
        CrashHandler.Install(app, new CrashHandler.CrashContext
        {
            LogPath = () => LogFile,
            IsHeadless = () => _ui.IsHeadless,
            StartupComplete = () => _startupComplete,
            Exit = restart => _ = ShutdownAsync(1, restart),
            Owner = () => _ui.MainWindow,
            SaveDownloads = SaveDownloadsNow,
            RestartAfterExit = () => AfterExit.Restart(ExePath, RestartArguments),
        });
        ApplyLookFromSettings();
        // The shell is prepared only while the core task is still running, so the two overlap. A
        // failure here is not fatal because StartShell follows.
        if (!_coreTask!.IsCompleted)
        {
            // Prepare the window while the core services are still starting.
            try { _ui.PrepareShell(); }
            catch (Exception ex) { Log.Warn("The main window could not be prepared early", ex); }
        }
        CoreServices core;
        try { core = await _coreTask; }
        catch (Exception ex)
        {
            Log.Error("The core services could not start", ex);
            FailStartup(ex);
            return;
        }
        _core = core;
        // The shell components read AppHost while they initialize; it must name these
        // services before _ui.StartShell builds the window below.
        AppHost.Core = core;
        var coreReady = _clock.ElapsedMilliseconds;
        var settings = core.Settings.Current;

        _store = new AppStateStore(_paths.DataDir);
        var state = AppHost.State;
        _bridge = new ExtensionBridge(state, _store);
        _flow = new DownloadFlowCore(core.Downloads, core.Queues, core.License, core.Media,
            core.Settings, _ui, _paths, () => state.CookieProvider);
        DownloadFlow.Initialize(_flow);
        var mediaFormats = new MediaFormatsService(core.Media, _paths, core.Settings);
        // Publishing the handler releases the pipe requests that are waiting. A forwarded command
        // line is routed to HandleCommandLine with forwarded set.
        _handler.TrySetResult(new IntegrationHandler(core.Settings, core.License, _paths, state,
            _bridge, _flow, mediaFormats, _grab, _ui, dispatcher,
            commandLine => HandleCommandLine(commandLine, true)));

        var commandLine = AppCommandLine.Parse(_launch.Arguments);
        foreach (var error in commandLine.Errors)
            Log.Warn("Command line: " + error);
        // Starting hidden requires both the tray switch on the command line and the StartInTray
        // setting.
        var startHidden = commandLine.Tray && settings.General.StartInTray;

        var license = core.License.Current;
        Log.Info($"Licence: {license.State}" +
            (license.State == LicenseState.Trial ? $" ({license.TrialDaysLeft} days left)" : ""));

        try { _ui.StartShell(core, startHidden); }
        catch (Exception ex)
        {
            Log.Error("The main window could not be created", ex);
            FailStartup(ex);
            return;
        }
        _startupComplete = true;
        var shellReady = _clock.ElapsedMilliseconds;
        ReportFirstWindow(startHidden);
        // Yielding at ContextIdle lets the first window render before the remaining services
        // start. A shutdown can begin during that yield.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        // _shutdown is only written under _gate, so it is read under the same lock.
        lock (_gate)
            if (_shutdown is not null)
                return; // shutdown began during the first render; no services to start

        // Created on the pool. Cleanup awaits this task before disposing the result, including
        // when creation is still running.
        _schedulerEvents = Task.Run(() => new SchedulerSystemEvents(core.Queues));
        if (!_ui.IsHeadless)
            Dialogs.StartDownloadCompletionHandling();
        var mediaSignInRetry = new MediaSignInRetry(
            core.Downloads, core.Settings, _paths, () => state.CookieProvider);
        _router = new NotificationRouter(
            core.Downloads, core.Settings, _ui, dispatcher, () => ShutdownAsync(), mediaSignInRetry.TryAsync);
        _queues = new QueueCompletionHandler(
            core.Queues, _ui, dispatcher, new SystemPowerActionRunner(core.Downloads), () => ShutdownAsync());
        if (!_ui.IsHeadless)
        {
            _clipboard = new ClipboardMonitor(core.Settings, new ClipboardUrlPolicy(core.Media), _ui,
                request => _flow!.AddAsync(request, null, false, false, null, true));
            _clipboard.Apply();
            // The installer launcher queues its start through RunAfterRelease, so the installer
            // runs only after cleanup has released the files.
            UpdateService.Initialize(new UpdateController(
                new Updater(core.Engine, new Uri("https://updates.example/updates/latest.json"), Product.Version,
                    Path.Combine(Path.GetTempPath(), "PELBEZO-update"),
                    new InstallerLauncher(Environment.ProcessId, RunAfterRelease)),
                _store, _ui, new UpdateDialogHost(), () => ShutdownAsync(), ExePath));
        }
        _background = new BackgroundServices(
            core.Settings,
            _store,
            () => dispatcher.InvokeAsync(() => UpdateService.CheckNowAsync(null, true)),
            BackgroundServices.YtDlpUpdater(core.Media, core.Components, core.Settings));
        _background.Start();
        if (_launch.IsIsolatedTestInstance)
        {
            Log.Info("Isolated test instance: the per-user registrations are left alone");
        }
        else
        {
            _registration = new RegistrationSync(core.Settings, new BrowserRegistration(_paths),
                new StartupRegistration(), new ProtocolRegistration(), ExePath, dispatcher);
            // A local copy is captured for the background task.
            var firstRun = _firstRun;
            _ = Task.Run(() => _registration.SyncAll(firstRun));
        }
        // This baseline is taken before subscribing, so the first Changed event is compared
        // against the startup settings.
        _captureJson = CaptureJson(settings);
        core.Settings.Changed += OnSettingsChanged;
        // Temporary picker cookie files: remove the ones no download still references; a file
        // created after this process started is left alone.
        var started = DateTime.UtcNow - _clock.Elapsed;
        _ = Task.Run(() => PickerCookieFiles.Sweep(_paths.CookiesDir, core.Downloads.Items, started));
        if (_pipeUnavailable)
        {
            dispatcher.Post(() =>
            {
                _ui.ShowMessage(_ui.MainWindow, Loc.Get("S.Startup.PipeBusy.Title"),
                    Loc.Get("S.Startup.PipeBusy.Message"), MessageKind.Warning);
                return Task.CompletedTask;
            }, "Reporting the unavailable pipe");
        }
        // The registration dialog is not shown when starting hidden.
        if (license.State == LicenseState.Expired && !startHidden)
        {
            dispatcher.Post(() =>
            {
                _ui.ShowRegistration(_ui.MainWindow);
                return Task.CompletedTask;
            }, "Showing the registration dialog");
        }

        // The command line is handled last, once the flow, router and dispatcher exist.
        // HandleCommandLine returns early while any of them is still null.
        HandleCommandLine(commandLine, false);
        Log.Info($"Startup timing: core {coreReady} ms, shell {shellReady} ms, " +
            $"ready {_clock.ElapsedMilliseconds} ms" + (_ui.IsHeadless ? " (headless)" : ""));
    }

    private void ReportFirstWindow(bool startHidden)
    {
        // When hidden or without a window, no frame will render, so the warm-up is released at
        // once.
        if (startHidden || AppHost.MainWindow is not { } window)
        {
            RenderWarmup.FirstFrameShown();
            return;
        }
        window.ContentRendered += OnFirstContentRendered;
        void OnFirstContentRendered(object? sender, EventArgs e)
        {
            // Unsubscribing means only the first render is reported.
            window.ContentRendered -= OnFirstContentRendered;
            Log.Info($"Startup timing: first window rendered at {_clock.ElapsedMilliseconds} ms");
            // Background priority releases the warm-up after the pending render work.
            window.Dispatcher.BeginInvoke(DispatcherPriority.Background, RenderWarmup.FirstFrameShown);
        }
    }

    private static string ExePath => Path.Combine(AppPaths.AppDir, "PELBEZO.exe");

    private IReadOnlyList<string> RestartArguments =>
        _launch.TestPipe is { } pipeName ? ["--test-pipe=" + pipeName] : [];

    /// <summary>
    /// Flushes the download list synchronously for the crash handler. False means the write
    /// did not finish within the wait or failed.
    /// </summary>
    private bool SaveDownloadsNow(TimeSpan wait)
    {
        var core = _core;
        if (core is null)
            return false;
        try
        {
            // This blocks the caller for at most the given wait. Wait returns false on timeout; a
            // failed flush surfaces as AggregateException.
            return core.Downloads.FlushAsync().Wait(wait);
        }
        catch (Exception ex) when (ex is AggregateException or ObjectDisposedException or InvalidOperationException)
        {
            Log.Error("Saving the download list failed", ex);
            return false;
        }
    }

    /// <summary>Remembers an action until cleanup has released every file and pipe.</summary>
    private void RunAfterRelease(Action action)
    {
        lock (_afterRelease)
            _afterRelease.Add(action);
    }

    /// <summary>
    /// The theme and language are applied before the first window exists so the window is
    /// created in its final state; a settings file that cannot be read falls back to the defaults.
    /// </summary>
    private void ApplyLookFromSettings()
    {
        // This uses a separate SettingsService because the core services may not exist yet. After
        // a failed Load, Current still supplies the defaults.
        var bootstrap = new SettingsService(_paths);
        try { bootstrap.Load(); }
        catch (Exception ex)
        { Log.Warn("settings.json could not be read for the theme and language; using the defaults", ex); }
        ThemeManager.Initialize(ThemeManager.ParseMode(bootstrap.Current.General.Theme));
        LocalizationManager.Initialize(bootstrap.Current.General.Language);
    }

    /// <summary>
    /// Start-up failed: shows the crash window (unless headless) and shuts down with exit code 1,
    /// restarting when the user asked for it.
    /// </summary>
    internal void FailStartup(Exception ex)
    {
        // No window will appear, so release the warm-up frame.
        RenderWarmup.FirstFrameShown();
        var restart = false;
        if (!_launch.Headless)
        {
            try
            {
                restart = CrashWindow.Show(CrashReport.From(ex, LogFile, false)) == CrashChoice.Restart;
            }
            catch (Exception dialogEx)
            {
                Log.Error("The start-up error could not be shown", dialogEx);
            }
        }
        // Start-up failures always exit with code 1.
        _ = ShutdownAsync(1, restart);
    }

    /// <summary>
    /// Routes a command line on the dispatcher thread, either this process's own or one
    /// forwarded by another launch. Exit wins; otherwise the main queue may be started and each
    /// download is posted to the dispatcher and added through the download flow. A forwarded
    /// line with nothing in it brings the main window forward.
    /// </summary>
    internal void HandleCommandLine(AppCommandLine commandLine, bool forwarded)
    {
        if (forwarded)
        {
            foreach (var error in commandLine.Errors)
                Log.Warn("Forwarded command line: " + error);
        }
        if (_stopping)
        {
            Log.Info("A command line arrived while PELBEZO was closing; ignored");
            return;
        }
        if (commandLine.Exit)
        {
            Log.Info("Exit requested on the command line");
            _ = ShutdownAsync();
            return;
        }
        if (_core is null || _flow is null || _dispatcher is null)
            return;

        if (commandLine.StartQueue)
            _core.Queues.StartQueue("main");
        if (!forwarded)
        {
            // The batch size is registered before any download is posted. Each quit-when-done add
            // then calls FinishQuitWhenDoneRegistration in its finally, so the count and the
            // completions always match. Example: three /q downloads give a batch of 3 and three
            // finishes.
            int quitWhenDone = commandLine.Downloads.Count(download => download.QuitWhenDone);
            _router?.BeginQuitWhenDoneBatch(quitWhenDone);
        }
        foreach (var download in commandLine.Downloads)
        {
            // Each download is a separate dispatcher post. _stopping is read again when the post
            // runs, because shutdown may have started in between.
            _dispatcher.Post(() =>
                _stopping ? Task.CompletedTask : AddCommandLineDownloadAsync(download, forwarded),
                "Adding a command-line download");
        }
        // A second launch with an empty command line only brings the existing main window forward.
        if (forwarded && commandLine.IsEmpty)
        {
            _ui.ShowMainWindow();
        }
    }

    private async Task AddCommandLineDownloadAsync(CommandLineDownload d, bool forwarded)
    {
        if (d.HangUp)
            Log.Info("/h (hang up when done) has no meaning on this system and is ignored");
        // /q is honoured only for this process's own command line.
        var quit = d.QuitWhenDone && !forwarded;
        if (d.QuitWhenDone && forwarded)
            Log.Info("/q is ignored: it only applies to the copy of PELBEZO its command line started");

        try
        {
            // Only this process's own command line registers a quit-when-done completion.
            Action<DownloadItem>? completed = quit
                ? item => _router?.QuitWhenDone(item.Id)
                : null;
            await _flow!.AddAsync(
                d.ToRequest(),
                _ui.MainWindow,
                !d.RequiresConfirmation,
                d.FromProtocol,
                completed,
                !quit);
        }
        finally
        {
            // The download was added or abandoned; either way its registration is finished.
            if (quit)
                _router?.FinishQuitWhenDoneRegistration();
        }
    }

    /// <summary>
    /// Pushes capture settings to the browser extension only when the serialized capture
    /// configuration actually changed.
    /// </summary>
    private void OnSettingsChanged(AppSettings settings)
    {
        var json = CaptureJson(settings);
        // Exchange stores the new JSON and returns the previous one in one step. An unchanged
        // capture configuration sends no refresh.
        if (json == Interlocked.Exchange(ref _captureJson, json))
            return;
        Log.Info("Capture settings changed; asking the browser extension to refresh them");
        _bridge?.RequestConfigRefresh();
    }

    private static string CaptureJson(AppSettings settings) =>
        System.Text.Json.JsonSerializer.Serialize(CaptureConfigFactory.From(settings), ProtocolJson.Options);

    // ----- shutdown -----

    public Task ShutdownAsync(int exitCode = 0, bool restart = false)
    {
        lock (_gate)
        {
            if (_shutdown is not null)
                return _shutdown;
            _restart = restart;
            // The first caller's exit code and restart flag win; later calls get the same task.
            // Without a dispatcher, StartAsync has not run yet, so there is no shell to stop and
            // only the cleanup runs.
            _shutdown = _dispatcher is { } d ? d.InvokeAsync(() => RunShutdownAsync(exitCode)) : CleanupAsync();
            return _shutdown;
        }
    }

    private async Task RunShutdownAsync(int exitCode)
    {
        Log.Info("Shutting down");
        StopUiServices();
        await CleanupAsync();
        _app?.Shutdown(exitCode);
    }

    /// <summary>
    /// The application is exiting without ShutdownAsync having run: stops the UI services and
    /// waits a bounded time for the cleanup.
    /// </summary>
    public void OnApplicationExit()
    {
        lock (_gate)
        {
            if (_shutdown is not null)
                return;
            // Marking shutdown as taken makes a later ShutdownAsync return at once instead of
            // posting a second shutdown to a dispatcher that is exiting.
            _shutdown = Task.CompletedTask;
        }
        Log.Info("Application exit requested by the shell");
        StopUiServices();
        // The cleanup runs on a pool thread while this thread blocks in Wait. The cleanup keeps no
        // hold on the blocked thread, and the wait is capped at 25 seconds.
        if (!Task.Run(CleanupAsync).Wait(TimeSpan.FromSeconds(25)))
            Log.Warn("Shutdown did not finish in time");
    }

    /// <summary>
    /// Windows ends the session: stops the UI services, saves the downloads within a short
    /// bounded wait and shuts the application down.
    /// </summary>
    public void OnSessionEnding(ReasonSessionEnding reason)
    {
        lock (_gate)
        {
            if (_shutdown is not null)
                return;
            _shutdown = Task.CompletedTask;
        }
        Log.Info($"Session ending ({reason}); saving downloads");
        StopUiServices();
        // The session end allows only 8 seconds, less than the 20-second bound on the core
        // dispose, so saving can be cut short; this is only logged.
        if (!Task.Run(CleanupAsync).Wait(TimeSpan.FromSeconds(8)))
            Log.Warn("Saving before the session ended did not finish in time");
        // A session end exits with code 0.
        _app?.Shutdown();
    }

    private void BeginStopping()
    {
        _stopping = true;
        if (_handler.Task.IsCompletedSuccessfully)
            _handler.Task.Result.Stop();
    }

    private void StopUiServices()
    {
        BeginStopping();
        UpdateService.Initialize(null);
        _clipboard?.Dispose();
        _clipboard = null;
        // The shell is shut down only if StartShell succeeded.
        if (!_startupComplete)
            return;
        try { _ui.ShutdownShell(); }
        catch (Exception ex) { Log.Error("Closing the shell failed", ex); }
    }

    private async Task CleanupAsync()
    {
        // The guard keeps the cleanup from running twice.
        if (Interlocked.Exchange(ref _cleanedUp, 1) == 1)
            return;
        // This is repeated here because the no-dispatcher path of ShutdownAsync reaches the
        // cleanup without StopUiServices.
        BeginStopping();
        DownloadFlow.Initialize(null);
        _router?.Dispose();
        _queues?.Dispose();
        _registration?.Dispose();
        if (_core is not null)
            _core.Settings.Changed -= OnSettingsChanged;
        if (_background is not null)
            await _background.DisposeAsync().ConfigureAwait(false);
        if (_schedulerEvents is not null)
        {
            try { (await _schedulerEvents.ConfigureAwait(false)).Dispose(); }
            catch (Exception ex) { Log.Warn("The scheduler's system events could not be released", ex); }
        }
        if (_ipc is not null)
        {
            // The pipe gets 5 seconds to close; after that, cleanup continues.
            try { await _ipc.StopAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { Log.Warn("The pipe did not close in time"); }
        }
        var core = _core;
        // Shutdown can begin before StartAsync has awaited the core task. Waiting up to 10 seconds
        // lets services that were still being created be disposed as well; a failure or timeout
        // only means there is nothing to stop.
        if (core is null && _coreTask is not null)
        {
            try { core = await _coreTask.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug("No core services to stop: " + ex.GetType().Name); }
        }
        if (core is not null)
        {
            // Remove the picker cookie files no download references any more.
            try { PickerCookieFiles.Sweep(_paths.CookiesDir, core.Downloads.Items); }
            catch (ObjectDisposedException) { }
            // Bounded: a blocked component must not keep the process alive forever; the
            // downloads list flushes inside DisposeAsync.
            try { await core.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20)).ConfigureAwait(false); }
            catch (TimeoutException) { Log.Warn("Saving the downloads did not finish in time"); }
            catch (Exception ex) { Log.Error("Stopping the core services failed", ex); }
        }
        // Order matters: the single-instance hold is released only after the core services and the
        // pipe. The queued after-release actions and the relaunch then run with every file and
        // pipe already free.
        _instance.Dispose();
        List<Action> afterRelease;
        // The actions are copied under the lock so they run outside it. One failing action does
        // not stop the others.
        lock (_afterRelease)
            afterRelease = [.. _afterRelease];
        foreach (var action in afterRelease)
        {
            try { action(); }
            catch (Exception ex) { Log.Error("A start after closing failed", ex); }
        }
        // The relaunch comes last so the new process can take the single instance and the pipe.
        if (_restart)
            Relaunch();
        Log.Info("Shutdown complete");
        Log.Flush(2000);
    }

    private void Relaunch()
    {
        try
        {
            var arguments = _launch.TestPipe is { } pipeName
                ? "--test-pipe=" + pipeName
                : "";
            // The restart passes the same test-pipe argument as RestartArguments.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                ExePath, arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = AppPaths.AppDir,
            });
            Log.Info("Restarting PELBEZO");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Error("Restarting PELBEZO failed", ex);
        }
    }
}
