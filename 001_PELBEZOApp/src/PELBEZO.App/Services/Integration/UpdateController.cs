/*
 * Manages a single update dialog through check, download and install. CheckAsync fetches the
 * manifest, records the check time and trims staged installers. When a newer version is offered,
 * it stores that version in _manifest and opens or fills the dialog. The view model's buttons call
 * back into DownloadAsync, InstallAsync, Skip, CloseDialog and RetryAsync, which share the current
 * view model, manifest and installer path. OnClosed clears that shared state whenever the dialog
 * goes away and cancels running work. Async steps compare their captured view model with _vm, so a
 * closed or replaced dialog gets no later updates.
 */
using System.Windows;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// UI side of checking, downloading and installing updates: the dialog, the skipped version and the
/// hand-off to Setup. All over IUpdateSource + IAppUi.
/// </summary>
internal sealed class UpdateController
{
    private readonly IUpdateSource _updater;
    private readonly AppStateStore _store;
    private readonly IAppUi _ui;
    private readonly IUpdateDialogHost _dialog;
    private readonly Func<Task> _exitForInstall;
    private readonly string? _relaunchExe;
    private readonly TimeProvider _time;

    private Ui.UpdateViewModel? _vm;
    private UpdateManifest? _manifest;
    private string? _installer;
    /// <summary>
    /// _work cancels the current check or download. _check marks a check in flight and is cleared
    /// only by the check that created it.
    /// </summary>
    private CancellationTokenSource? _work;
    private CancellationTokenSource? _check;
    /// <summary>
    /// This flag says whether results are shown in the dialog. A silent check already running
    /// becomes interactive when a user-requested check arrives.
    /// </summary>
    private bool _interactive;

    public UpdateController(IUpdateSource updater, AppStateStore store, IAppUi ui,
        IUpdateDialogHost dialog, Func<Task> exitForInstall, string? relaunchExe, TimeProvider? time = null)
    {
        _updater = updater;
        _store = store;
        _ui = ui;
        _dialog = dialog;
        _exitForInstall = exitForInstall;
        _relaunchExe = relaunchExe;
        _time = time ?? TimeProvider.System;
    }

    internal Ui.UpdateViewModel? Dialog => _vm;

    private string Current => _updater.CurrentVersion.ToString();

    /// <summary>
    /// Each call builds a new view model and replaces _vm. The host calls OnClosed when that window
    /// closes.
    /// </summary>
    private Ui.UpdateViewModel Open(Window? owner, bool activate)
    {
        var vm = new Ui.UpdateViewModel(() => DownloadAsync(), () => InstallAsync(), Skip,
            CloseDialog, () => RetryAsync(), _time);
        _vm = vm;
        _dialog.Show(vm, owner, activate, OnClosed);
        return vm;
    }

    private void OnClosed()
    {
        // CheckAsync stores the same source in _work and _check. Closing the dialog therefore also
        // marks a running check as cancelled.
        _work?.Cancel();
        _vm = null;
        _manifest = null;
        _installer = null;
    }

    private void CloseDialog() => _dialog.Close();

    private void Skip()
    {
        var m = _manifest;
        // Without a manifest, for example when the dialog shows an error or "up to date", nothing
        // is stored but the dialog still closes.
        if (m is not null) _store.Update(s => s.SkippedUpdateVersion = m.Version.ToString());
        Pelbezo.Core.Util.Log.Info($"Update {_manifest?.Version} skipped by the user");
        _dialog.Close();
    }

    private async Task RetryAsync()
    {
        // Having both a manifest and a dialog means the check succeeded, so only the download is
        // retried.
        if (_manifest is not null && _vm is not null)
        {
            await DownloadAsync();
            return;
        }

        // The check itself failed, not the download: nothing to restart from, so fetch afresh.
        var owner = _ui.MainWindow;
        // The owner is read before closing, because Close triggers OnClosed and clears _vm.
        // CheckAsync then finds no dialog and fetches afresh.
        _dialog.Close();
        await CheckAsync(owner, silent: false);
    }

    internal async Task DownloadAsync()
    {
        var manifest = _manifest;
        var vm = _vm;
        if (manifest is null || vm is null) return;

        // Any earlier download is cancelled before its source is replaced.
        _work?.Cancel();
        var cts = _work = new CancellationTokenSource();

        vm.SetDownloading();

        // The verification callback may come from a worker thread: hand it to the UI context when
        // there is one, otherwise run it directly.
        var ui = SynchronizationContext.Current;
        void Post(System.Action action)
        {
            if (ui is null)
            {
                action();
                return;
            }
            ui.Post(_ => action(), null);
        }

        try
        {
            var progress = new Progress<UpdateProgress>(p =>
            {
                // Progress<T> raises reports on the context captured when it was constructed. The
                // ReferenceEquals guard drops reports once this dialog has closed or been
                // replaced.
                if (ReferenceEquals(_vm, vm)) vm.SetProgress(p);
            });
            _installer = await _updater.DownloadInstallerAsync(manifest, progress,
                onVerifying: () => Post(() =>
                {
                    if (ReferenceEquals(_vm, vm)) vm.SetVerifying();
                }), cts.Token);

            if (ReferenceEquals(_vm, vm)) vm.SetReady();
            Pelbezo.Core.Util.Log.Info($"Update {manifest.Version} downloaded and verified");
        }
        catch (UpdateException ex)
        {
            Pelbezo.Core.Util.Log.Warn($"Update download failed ({ex.Failure}): {ex.Message}");
            if (ReferenceEquals(_vm, vm)) vm.SetFailed(ex.Failure);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from closing the dialog or starting another download, is only
            // logged and leaves the view model unchanged.
            Pelbezo.Core.Util.Log.Info("Update download cancelled");
        }
    }

    internal async Task InstallAsync()
    {
        var path = _installer;
        var vm = _vm;
        if (path is null || vm is null) return;

        // If Launch fails, the app keeps running and the dialog shows the launch failure.
        if (!_updater.Launch(path, _relaunchExe))
        {
            vm.SetFailed(UpdateFailure.Launch);
            return;
        }

        Pelbezo.Core.Util.Log.Info("Setup started; closing PELBEZO for the update");
        // The dialog closes before the exit is awaited, and through OnClosed this also clears the
        // view model, manifest and installer path.
        _dialog.Close();
        await _exitForInstall();
    }

    /// <summary>
    /// Fetches the update manifest and offers a newer version. A silent check opens the dialog only when
    /// an update is available and honours a skipped version; an interactive one shows progress and the
    /// outcome in the dialog.
    /// </summary>
    public async Task CheckAsync(Window? owner, bool silent)
    {
        if (_ui.IsHeadless) return;

        // One check at a time.
        if (_vm is not null)
        {
            // An open dialog already shows a result or a download. A user request only brings it
            // to the front, and a silent one does nothing.
            if (!silent) _dialog.Activate();
            return;
        }
        // A silent check is in flight without a dialog. A user request opens the dialog in
        // checking state and sets _interactive, so the running check reports into that dialog
        // instead of fetching a second time.
        if (_check is { IsCancellationRequested: false })
        {
            if (!silent)
            {
                _interactive = true;
                Open(owner, activate: true).SetChecking(Current);
            }
            return;
        }

        var cts = _work = _check = new CancellationTokenSource();
        _interactive = !silent;
        try
        {
            if (!silent) Open(owner, activate: true).SetChecking(Current);
            UpdateManifest remote;
            try
            {
                remote = await _updater.FetchManifestAsync(cts.Token);
            }
            catch (UpdateException ex)
            {
                Pelbezo.Core.Util.Log.Warn($"Update check failed ({ex.Failure}): {ex.Message}");
                // Failures of a silent check are only logged. A cancelled check does not overwrite
                // the dialog.
                if (_interactive && !cts.IsCancellationRequested) _vm?.SetFailed(ex.Failure);
                return;
            }

            var checkedAt = _time.GetUtcNow().UtcDateTime;
            _store.Update(s => s.LastUpdateCheck = checkedAt);

            // Cancelled or closed meanwhile: the check time is recorded all the same.
            if (cts.IsCancellationRequested) return;

            var current = _updater.CurrentVersion;

            // Clear out staged installers, keeping the offered version when there is one.
            _updater.RemoveStaleInstallers(remote.IsNewerThan(current) ? remote.Version : null);

            if (!remote.IsNewerThan(current))
            {
                Pelbezo.Core.Util.Log.Info($"Update check: {Current} is current (server has {remote.Version})");
                if (_interactive) _vm?.SetUpToDate(Current, checkedAt);
                return;
            }

            var required = remote.IsRequiredFor(current);
            // Only a silent check of an optional update honours the skipped version. For example,
            // with 1.4.0 skipped and offered as optional, a silent check returns quietly. A user
            // check, or a required 1.4.0, still shows it.
            if (!_interactive && !required &&
                _store.Snapshot().SkippedUpdateVersion == remote.Version.ToString())
            {
                Pelbezo.Core.Util.Log.Info($"Update {remote.Version} is available but was skipped");
                return;
            }

            Pelbezo.Core.Util.Log.Info($"Update {remote.Version} is available");
            _manifest = remote;
            // A silent check that finds an update opens the dialog here. It is owned by the main
            // window when no owner was passed and is not activated, because _interactive is false.
            var vm = _vm ?? Open(owner ?? _ui.MainWindow, _interactive);
            vm.SetAvailable(Current, remote.Version.ToString(), remote.Size,
                remote.NotesFor(Localization.LocalizationManager.Language), required);
        }
        catch (OperationCanceledException)
        {
            Pelbezo.Core.Util.Log.Info("Update check cancelled");
        }
        finally
        {
            // _check is cleared only if a newer check has not already replaced it.
            if (ReferenceEquals(_check, cts)) _check = null;
        }
    }
}
