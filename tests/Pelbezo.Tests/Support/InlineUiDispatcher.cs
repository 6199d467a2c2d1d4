using Pelbezo.App.Services.Integration;

namespace Pelbezo.Tests.Support;

/// <summary>
/// The app's UI-thread hand-off for tests that have no dispatcher: invoked work runs at once, posted work runs on
/// the thread pool and is kept in <see cref="Posted"/> so a test can wait for it. A failure of posted work is logged
/// and dropped, as WpfUiDispatcher does; <see cref="Failures"/> keeps it for the test.
/// </summary>
internal sealed class InlineUiDispatcher : IUiDispatcher
{
    public List<Task> Posted { get; } = [];

    public bool CheckAccess() => true;

    public Task InvokeAsync(Func<Task> work) => work();

    /// <summary>
    /// work runs at once on the caller's thread. An exception escapes from this call instead of
    /// coming back as a faulted task.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> work) => Task.FromResult(work());

    public List<Exception> Failures { get; } = [];

    public void Post(Func<Task> work, string what)
    {
        // Post can be called from pool threads at the same time, and List is not thread-safe.
        lock (Posted) Posted.Add(Task.Run(async () =>
        {
            try { await work(); }
            catch (Exception ex)
            {
                Pelbezo.Core.Util.Log.Error(what + " failed", ex);
                lock (Failures) Failures.Add(ex);
            }
        }));
    }

    /// <summary>Waits for everything posted so far.</summary>
    public Task DrainAsync()
    {
        // Takes a copy under the lock. Work posted after this call, including work posted by
        // posted work, is not waited for.
        lock (Posted) return Task.WhenAll(Posted.ToArray());
    }
}
