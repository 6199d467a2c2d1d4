using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Services;

/// <summary>
/// The browser extension as the app sees it while it runs: whether a session is open, the version
/// and time it last spoke, the cookie provider an open session offers, and the windows waiting
/// for the browser to send a download again (refreshing a download's address). ExtensionBridge
/// writes it; the status bar, the options and the help window read it and follow
/// <see cref="Changed"/>.
/// </summary>
public sealed class AppState
{
    private readonly object _gate = new();
    private readonly List<Waiter> _waiters = [];
    private ExtensionConnectionState _extensionState;
    private string? _extensionVersion;
    private DateTime? _lastExtensionContact;

    /// <summary>Raised after any of the extension's values changed, on the thread that changed it.</summary>
    public event Action? Changed;

    public ExtensionConnectionState ExtensionState
    {
        get => _extensionState;
        set => Set(ref _extensionState, value);
    }

    public string? ExtensionVersion
    {
        get => _extensionVersion;
        set => Set(ref _extensionVersion, value);
    }

    /// <summary>When the extension last spoke, UTC.</summary>
    public DateTime? LastExtensionContact
    {
        get => _lastExtensionContact;
        set => Set(ref _lastExtensionContact, value);
    }

    /// <summary>Asks an open browser session for its cookies for a URL; null while no session is open.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>? CookieProvider { get; set; }

    /// <summary>
    /// Waits for the next browser download that <paramref name="match"/> accepts, which then goes
    /// to the waiter instead of the download list. Null once <paramref name="ct"/> is cancelled.
    /// </summary>
    public Task<NewDownloadRequest?> WaitForBrowserDownloadAsync(Func<NewDownloadRequest, bool> match, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(match);
        var waiter = new Waiter(match);
        lock (_gate)
            _waiters.Add(waiter);
        var registration = ct.Register(() =>
        {
            lock (_gate)
                _waiters.Remove(waiter);
            waiter.Result.TrySetResult(null);
        });
        waiter.Result.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return waiter.Result.Task;
    }

    /// <summary>
    /// Gives a browser download to the earliest waiter that wants it. True when one took it, so
    /// the download is not added as a new one.
    /// </summary>
    public bool TryHandOffToWaiter(NewDownloadRequest request)
    {
        Waiter? taker;
        lock (_gate)
        {
            taker = _waiters.FirstOrDefault(w => Accepts(w, request));
            if (taker is null)
                return false;
            _waiters.Remove(taker);
        }
        return taker.Result.TrySetResult(request);
    }

    private static bool Accepts(Waiter waiter, NewDownloadRequest request)
    {
        try { return waiter.Match(request); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UriFormatException)
        {
            Pelbezo.Core.Util.Log.Warn("A waiting window could not compare a browser download", ex);
            return false;
        }
    }

    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        Changed?.Invoke();
    }

    private sealed record Waiter(Func<NewDownloadRequest, bool> Match)
    {
        public TaskCompletionSource<NewDownloadRequest?> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
