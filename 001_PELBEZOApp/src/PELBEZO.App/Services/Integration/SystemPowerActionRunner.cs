using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Real completion actions. When the queue finishes, the download list
/// is flushed first — turning off the computer must never cost the user
/// anything — and then Windows is asked.
/// </summary>
internal sealed class SystemPowerActionRunner : IPowerActionRunner
{
    private readonly IDownloadManager _downloads;
    private readonly PowerActions _power;

    public SystemPowerActionRunner(IDownloadManager downloads, PowerActions? power = null)
    {
        _downloads = downloads;
        _power = power ?? new PowerActions();
    }

    public async Task<bool> RunAsync(CompletionAction action, Func<Task> exitApp, CancellationToken ct = default)
    {
        if (action == CompletionAction.None) return true;

        // The queue finished, so the database is idle; writing it now can never
        // collide with a live download's frequent saves.
        await _downloads.FlushAsync().ConfigureAwait(false);

        Log.Info($"Queue finished: running '{action}'");
        return action switch
        {
            // Not destructive at all: the app simply closes.
            CompletionAction.ExitProgram => await Exit(exitApp).ConfigureAwait(false),

            // The user already confirmed the countdown, so shutdown starts at once.
            CompletionAction.Shutdown => await _power.ShutdownAsync(delay: TimeSpan.Zero, ct: ct).ConfigureAwait(false),

            // Every other action is immediate; the countdown is applied by
            // the caller before this point.
            _ => await _power.PerformAsync(action, ct: ct).ConfigureAwait(false),
        };
    }

    private static async Task<bool> Exit(Func<Task> exitApp)
    {
        await exitApp().ConfigureAwait(false);
        return true;
    }
}

/// <summary>
/// Bridges the queue engine and the UI layer: when a queue finishes
/// with a completion action, the user confirms it in a countdown first;
/// cancelling vetoes only that action.
/// </summary>
internal sealed class QueueCompletionHandler : IDisposable
{
    /// <summary>The 60-second countdown.</summary>
    public static readonly TimeSpan Countdown = TimeSpan.FromSeconds(60);

    private readonly IQueueManager _queues;
    private readonly IAppUi _ui;
    private readonly IUiDispatcher _dispatcher;
    private readonly IPowerActionRunner _power;
    private readonly Func<Task> _exitApp;
    private bool _busy;

    public QueueCompletionHandler(IQueueManager queues, IAppUi ui, IUiDispatcher dispatcher,
        IPowerActionRunner power, Func<Task> exitApp)
    {
        _queues = queues;
        _ui = ui;
        _dispatcher = dispatcher;
        _power = power;
        _exitApp = exitApp;
        _queues.QueueCompleted += OnQueueCompleted;
    }

    private void OnQueueCompleted(QueueDefinition queue, CompletionAction action)
    {
        if (action == CompletionAction.None) return;
        string name = QueueName(queue);

        _dispatcher.Post(() => RunAsync(action, name),
            "Running a queue's completion action");
    }

    internal async Task RunAsync(CompletionAction action, string queueName)
    {
        // Defence against a future caller with more than one finishing queue:
        // two 60-second confirmations must never be on screen at once.
        if (_busy)
        {
            Log.Info($"'{action}' for queue {queueName} skipped: another completion action is pending");
            return;
        }
        _busy = true;
        try
        {
            if (!await _ui.ConfirmPowerActionAsync(action, queueName, Countdown))
            {
                Log.Info($"'{action}' cancelled by the user");
                return;
            }

            if (!await _power.RunAsync(action, _exitApp))
            {
                Log.Warn($"'{action}' could not be carried out", null);
                _ui.ShowMessage(_ui.MainWindow, Localization.Loc.Get("S.Power.Failed.Title"),
                    Localization.Loc.Get("S.Power.Failed.Message"), Views.Common.MessageKind.Warning);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>The queue's short label for the dialog ("Main" rather than "main").</summary>
    internal static string QueueName(QueueDefinition queue)
        => string.IsNullOrWhiteSpace(queue.Name)
            ? queue.Id switch
            {
                "main" => Localization.Loc.Get("S.Queue.Main"),
                "sync" => Localization.Loc.Get("S.Queue.Sync"),
                _ => queue.Id,
            }
            : queue.Name;

    public void Dispose()
    {
        _queues.QueueCompleted -= OnQueueCompleted;
    }
}
