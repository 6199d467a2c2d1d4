using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The app's periodic work while it runs: once a day, the check for a new PELBEZO (when "Check for
/// updates" is on) and the yt-dlp update (when automatic yt-dlp updates are on and yt-dlp is
/// installed). Each is due a day after it last ran, as remembered across runs, so restarting
/// the app does not repeat it. The first look waits a little so it never competes with the start.
/// </summary>
internal sealed class BackgroundServices : IAsyncDisposable
{
    internal static readonly TimeSpan Interval = TimeSpan.FromDays(1);
    private static readonly TimeSpan FirstLook = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LookEvery = TimeSpan.FromHours(1);

    private readonly SettingsService _settings;
    private readonly AppStateStore _store;
    private readonly Func<Task> _checkForUpdates;
    private readonly Func<CancellationToken, Task> _updateYtDlp;
    private readonly TimeProvider _time;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    /// <param name="checkForUpdates">A silent update check; it records its time in the store.</param>
    /// <param name="updateYtDlp">The yt-dlp update, as <see cref="YtDlpUpdater"/> builds it.</param>
    public BackgroundServices(SettingsService settings, AppStateStore store, Func<Task> checkForUpdates,
        Func<CancellationToken, Task> updateYtDlp, TimeProvider? time = null)
    {
        _settings = settings;
        _store = store;
        _checkForUpdates = checkForUpdates;
        _updateYtDlp = updateYtDlp;
        _time = time ?? TimeProvider.System;
    }

    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(FirstLook, _time, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                await RunDueAsync(ct).ConfigureAwait(false);
                await Task.Delay(LookEvery, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>Runs whatever is due now.</summary>
    internal async Task RunDueAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var settings = _settings.Current;
        if (settings.General.CheckForUpdates && IsDue(_store.Snapshot().LastUpdateCheck, now))
            await RunAsync("The update check", () => _checkForUpdates(), ct).ConfigureAwait(false);
        if (settings.Media.AutoUpdateYtDlp && IsDue(settings.Media.LastYtDlpUpdateCheck, now))
            await RunAsync("The yt-dlp update", () => _updateYtDlp(ct), ct).ConfigureAwait(false);
    }

    private static bool IsDue(DateTime? last, DateTime now) => last is not { } at || now - at >= Interval || at > now;

    private static async Task RunAsync(string what, Func<Task> work, CancellationToken ct)
    {
        try { await work().ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warn(what + " failed", ex);
        }
    }

    /// <summary>
    /// Updates an installed yt-dlp to the newest of its channel and records when it looked, so the
    /// next look is a day later. A yt-dlp that is not installed is left to the setup window.
    /// </summary>
    /// <param name="media">The media service that runs yt-dlp; taken by the caller's form, not needed to update it.</param>
    public static Func<CancellationToken, Task> YtDlpUpdater(IMediaService media, IComponentManager components,
        SettingsService settings) => async ct =>
    {
        if (!components.GetStatus(ComponentKind.YtDlp).Installed)
            return;
        var installed = await components.UpdateYtDlpAsync(null, ct).ConfigureAwait(false);
        Log.Info(installed is null ? "yt-dlp is up to date" : $"yt-dlp updated to {installed}");
        settings.Current.Media.LastYtDlpUpdateCheck = DateTime.UtcNow;
        settings.Save();
    };

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { Log.Warn("The background work did not stop in time"); }
        }
        _stop.Dispose();
    }
}
