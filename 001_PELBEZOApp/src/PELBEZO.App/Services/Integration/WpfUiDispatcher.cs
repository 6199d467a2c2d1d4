/*
 * Runs work on the WPF dispatcher's thread. InvokeAsync calls the work directly when already on
 * that thread and otherwise queues it. Post queues fire-and-forget work that logs its own
 * failures.
 */
using System.Windows.Threading;

namespace Pelbezo.App.Services.Integration;

/// <summary>IUiDispatcher over a WPF Dispatcher.</summary>
internal sealed class WpfUiDispatcher(Dispatcher dispatcher) : IUiDispatcher
{
    public bool CheckAccess() => dispatcher.CheckAccess();

    public Task InvokeAsync(Func<Task> work) =>
        dispatcher.CheckAccess() ? work() : dispatcher.InvokeAsync(work).Task.Unwrap();

    public Task<T> InvokeAsync<T>(Func<T> work) =>
        dispatcher.CheckAccess() ? Task.FromResult(work()) : dispatcher.InvokeAsync(work).Task;

    public void Post(Func<Task> work, string what)
    {
        // Once dispatcher shutdown has begun, posted work is dropped without a log entry.
        if (dispatcher.HasShutdownStarted) return;
        _ = dispatcher.InvokeAsync(async () =>
        {
            try { await work(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Pelbezo.Core.Util.Log.Error(what + " failed", ex); }
        });
    }
}
