/*
 * Hooks the process-wide unhandled-exception sources and turns each failure into a log entry and,
 * on the UI thread, a crash dialog whose answer decides whether the app continues, exits or
 * restarts. Dispatcher exceptions are marked handled and go straight to Report. Unobserved task
 * exceptions are only logged. Domain-level exceptions first save the download list and flush the
 * log, then marshal Report onto the UI thread with terminating set. Install must run first,
 * because every later path reads the CrashContext it stores in a static field; the burst queue
 * under Gate and the _showing flag are also shared across threads.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Pelbezo.App.Services.Integration.Ui;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

internal static class CrashHandler
{
    // Crashes closer together than this count toward the burst limit; a burst means
    // no restart is offered.
    private static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(30);

    // How long saving the download list may take while the process is failing.
    internal static readonly TimeSpan FatalSaveWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// With the 30-second window, the third crash inside 30 seconds, counting itself, is a burst.
    /// </summary>
    private const int BurstLimit = 3;
    private const uint MB_OK = 0x0;
    private const uint MB_ICONERROR = 0x10;
    private static readonly Queue<DateTime> Recent = [];
    private static readonly object Gate = new();
    /// <summary>
    /// Set to 1 while a dialog is open, so a report arriving meanwhile returns without opening a
    /// second one.
    /// </summary>
    private static int _showing;
    private static CrashContext? _context;

    // Plain native message box, used when the crash dialog itself cannot be shown.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);

    public static void Install(Application app, CrashContext context)
    {
        _context = context;
        app.DispatcherUnhandledException += OnDispatcherException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTask;

        // The last resort: an exception with no handler anywhere else.
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
    }

    /// <summary>
    /// Recurses through InnerException, so an InvalidOperationException wrapping an
    /// OutOfMemoryException also counts; such failures suppress the restart offer.
    /// </summary>
    internal static bool IsProcessLevel(Exception ex) =>
        ex is OutOfMemoryException or InsufficientExecutionStackException or
            StackOverflowException or AccessViolationException or InvalidProgramException or
            BadImageFormatException or TypeInitializationException or SEHException ||
        ex.InnerException is { } inner && IsProcessLevel(inner);

    /// <summary>
    /// Every call records a crash. Entries arrive in time order, so stale ones are dropped from the
    /// front only. Crashes at 0s, 20s and 45s: at 45s the 0s entry is 45s old and goes, leaving a
    /// count of 2 and no burst.
    /// </summary>
    internal static bool CountAndCheckBurst(DateTime now)
    {
        lock (Gate)
        {
            while (Recent.Count > 0 && now - Recent.Peek() > BurstWindow)
            {
                Recent.Dequeue();
            }

            Recent.Enqueue(now);
            return Recent.Count >= BurstLimit;
        }
    }

    private static void OnDispatcherException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled stops WPF from ending the process, leaving the outcome to the dialog
        // choice.
        e.Handled = true;
        Report(e.Exception, onUiThread: true);
    }

    private static void OnUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error("Unobserved task exception", e.Exception);
        e.SetObserved();
    }

    private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, so anything else is wrapped using its text.
        var ex = e.ExceptionObject as Exception ??
            new InvalidOperationException(e.ExceptionObject?.ToString() ?? "Unknown error");
        Log.Error(e.IsTerminating
            ? "Unhandled exception; the process ends"
            : "Unhandled exception", ex);

        // Save the download list on the crashing thread before anything else.
        var saved = SaveDownloads(_context);
        // Flushing before any UI work keeps the log if the process dies while the dialog is up.
        Log.Flush(1500);

        var dispatcher = Application.Current?.Dispatcher;
        // With no usable dispatcher, or when already on the UI thread, the list is saved and
        // logged but this path shows no dialog.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.CheckAccess())
        {
            return;
        }

        // Show the dialog on the UI thread, but wait at most five minutes for it.
        try
        {
            // Send priority runs the dialog ahead of queued work; the timeout bounds how long the
            // failing thread waits.
            dispatcher.Invoke(
                () => Report(ex, onUiThread: true, terminating: true, downloadsSaved: saved),
                DispatcherPriority.Send,
                CancellationToken.None,
                TimeSpan.FromMinutes(5));
        }
        catch (Exception waitError) when (waitError is TimeoutException or
            TaskCanceledException or InvalidOperationException)
        {
            Log.Warn("The crash dialog could not be shown", waitError);
        }
    }

    /// <summary>
    /// Returns false when there is no context or no save delegate, when the delegate reports false,
    /// or when it throws; each outcome is logged.
    /// </summary>
    internal static bool SaveDownloads(CrashContext? context)
    {
        var save = context?.SaveDownloads;
        if (save == null)
        {
            return false;
        }

        try
        {
            var ok = save(FatalSaveWait);
            Log.Info(ok
                ? "Download list saved before the process ends"
                : "The download list could not be saved in time");
            return ok;
        }
        catch (Exception saveError)
        {
            Log.Error("Saving the download list failed", saveError);
            return false;
        }
    }

    /// <summary>
    /// Binds the stored context and the real crash window. Non-terminating reports keep
    /// downloadsSaved at true.
    /// </summary>
    private static void Report(
        Exception ex,
        bool onUiThread,
        bool terminating = false,
        bool downloadsSaved = true)
    {
        Report(ex, _context, onUiThread, terminating, downloadsSaved, CrashWindow.Show);
    }

    internal static void Report(
        Exception ex,
        CrashContext? context,
        bool onUiThread,
        bool terminating,
        bool downloadsSaved,
        Func<CrashReport, Window?, CrashChoice> show)
    {
        // Every report is logged, even without a context or off the UI thread; only UI-thread
        // reports with a context reach the burst count.
        Log.Error("Unhandled exception on the UI thread", ex);
        if (context == null || !onUiThread)
        {
            return;
        }

        var burst = CountAndCheckBurst(DateTime.UtcNow);
        // Restart is offered only when the process is not ending, no burst is under way, the
        // failure is not process-level and startup has completed.
        var offerRestart = !terminating && !burst && !IsProcessLevel(ex) &&
            context.StartupComplete();

        // Headless runs get no dialog: they keep running when a restart would have been offered
        // and otherwise exit without restarting.
        if (context.IsHeadless())
        {
            if (!offerRestart)
            {
                context.Exit(false);
            }

            return;
        }

        if (Interlocked.Exchange(ref _showing, 1) == 1)
        {
            return;
        }

        // When terminating without RestartAfterExit, CanRestart is false. DownloadsSaved is false
        // only when terminating and the save failed.
        var report = CrashReport.From(ex, context.LogPath(), offerRestart) with
        {
            // Once the process is ending, a restart is only possible through RestartAfterExit.
            CanRestart = !terminating || context.RestartAfterExit != null,
            DownloadsSaved = !terminating || downloadsSaved
        };

        CrashChoice choice;
        try
        {
            choice = show(report, context.Owner());
        }
        catch (Exception dialogError)
        {
            Log.Error("The crash dialog failed", dialogError);
            NativeMessageBox(ex, context.LogPath());
            // If the dialog itself fails, continuing is chosen only where a restart was on offer.
            choice = offerRestart ? CrashChoice.Continue : CrashChoice.Close;
        }
        finally
        {
            // Cleared in finally so a throwing dialog does not block later reports.
            Interlocked.Exchange(ref _showing, 0);
        }

        Log.Info($"Crash dialog: {choice}");
        // The process is ending anyway, so Exit is not called; a missing RestartAfterExit yields
        // null, which fails the true check and logs a warning.
        if (terminating)
        {
            if (choice == CrashChoice.Restart &&
                context.RestartAfterExit?.Invoke() != true)
            {
                Log.Warn("PELBEZO could not be set to start again", null);
            }

            return;
        }

        if (choice != CrashChoice.Continue)
        {
            // Close exits with false and Restart exits with true.
            context.Exit(choice == CrashChoice.Restart);
        }
    }

    /// <summary>
    /// Shown with no owner window, so it does not depend on the app's UI.
    /// </summary>
    private static void NativeMessageBox(Exception ex, string logPath) =>
        MessageBoxW(
            nint.Zero,
            $"PELBEZO Download Manager ran into a problem.\n\n" +
            $"{ex.GetType().Name}: {ex.Message}\n\nDetails were saved to:\n{logPath}",
            "PELBEZO Download Manager",
            MB_OK | MB_ICONERROR);

    /// <summary>
    /// Delegates supplied by the host. The required members must be set at construction, and Owner
    /// defaults to no owner.
    /// </summary>
    internal sealed class CrashContext
    {
        public required Func<string> LogPath { get; init; }
        public required Func<bool> IsHeadless { get; init; }
        public required Func<bool> StartupComplete { get; init; }
        public required Action<bool> Exit { get; init; }

        // Persists the download list before the process is allowed to end; null when
        // there is nothing to save.
        public Func<TimeSpan, bool>? SaveDownloads { get; init; }

        // Arranges for the app to start again after a failure that ends the process.
        public Func<bool>? RestartAfterExit { get; init; }

        public Func<Window?> Owner { get; init; } = () => null;
    }
}
