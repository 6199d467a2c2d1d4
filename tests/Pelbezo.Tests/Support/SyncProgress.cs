namespace Pelbezo.Tests.Support;

/// <summary>An IProgress that reports on the caller's thread, in order (Progress&lt;T&gt; posts to the thread pool).</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback at once on the reporting thread, so every report has been handled before
    /// Report returns.
    /// </summary>
    public void Report(T value) => report(value);
}
