/*
 * Drives the components settings page. It builds one ComponentRow per kind in Order, keeps the
 * rows in step with backend status events, and runs install, update and rollback operations
 * against the components backend. Each operation creates a CancellationTokenSource and stores it
 * as the current one, so a row's cancel command can stop it. Each wraps its backend call in
 * RunAsync, which handles busy counting, progress and a status reread, then reports the outcome
 * through one message bar. A busy counter gates every command. The applied yt-dlp channel, taken
 * from load and apply, holds back yt-dlp installs and updates while the combo's channel differs
 * from it.
 */
using Pelbezo.Core.Media;
using Pelbezo.Core.Util;
using System.Linq;
using Pelbezo.Core.Settings;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// Page-local state and commands of the components settings page.
/// </summary>
public sealed class ComponentsPage : OptionsPage
{
    private readonly UiContext _ui = new();
    /// <summary>
    /// The operation that CancelRunning stops. Each BeginOperation replaces it, and only the
    /// operation that set it can clear it.
    /// </summary>
    private CancellationTokenSource? _operation;
    private string? _messageTitle;
    private string? _messageText;
    private InfoBarSeverity _messageSeverity;
    /// <summary>
    /// Count of running row operations, changed only through SetBusy.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Set by Dispose. Afterwards, progress reports, messages and status events are ignored so that
    /// a closed page is not updated.
    /// </summary>
    private bool _disposed;
    private AsyncCommand? _update;
    private AsyncCommand? _rollback;
    private AsyncCommand? _installMissing;
    /// <summary>
    /// The channel last loaded or applied, always "stable" or "nightly" after NormalizeChannel.
    /// </summary>
    private string _appliedChannel = "nightly";
    /// <summary>Display order of the rows.</summary>
    private static readonly ComponentKind[] Order =
    [
        ComponentKind.YtDlp,
        ComponentKind.FfMpeg,
        ComponentKind.DenoRuntime,
    ];

    public ComponentsPage(OptionsViewModel owner)
        : base(owner, "components", "S.Options.Nav.Components", "I.Puzzle", "tools", "ytdlp")
    {
        IComponentsBackend backend = owner.Backend.Components;
        // Statuses are read through SafeStatus, so a failing backend gives blank rows rather than
        // failing construction. The rows exist before the subscription, so the handler can always
        // look them up.
        Rows = [.. Order.Select(kind => new ComponentRow(this, kind, SafeStatus(kind)))];
        backend.StatusChanged += OnStatusChanged;
    }

    private IComponentsBackend Backend => Owner.Backend.Components;

    public IReadOnlyList<ComponentRow> Rows { get; }

    /// <summary>Channel string read on disk, or <c>null</c> when it cannot be read.</summary>
    internal string? InstalledChannel
    {
        get
        {
            try
            {
                // A backend error is logged at debug level and returned as null, which hides the
                // channel label on the yt-dlp row.
                return Backend.InstalledYtDlpChannel;
            }
            catch (Exception ex)
            {
                Log.Debug($"Reading the yt-dlp channel failed: {ex.Message}");
                return null;
            }
        }
    }

    public bool IsAnyBusy => _busy > 0;

    /// <summary>Whether any component the app needs is absent.</summary>
    public bool HasMissingRequired => Rows.Any(r => !r.IsOptional && !r.IsInstalled);

    /// <summary>True while the channel combo differs from the applied channel.</summary>
    public bool IsChannelPending =>
        !string.Equals(Owner.Video?.Channel?.Value ?? _appliedChannel, _appliedChannel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsChannelPending compares the combo value with the applied channel, ignoring case, and is
    /// false when there is no combo value. For example, an applied "nightly" with "stable" selected
    /// disables the update.
    /// </summary>
    public AsyncCommand UpdateYtDlpCommand =>
        _update ??= new AsyncCommand(UpdateYtDlpAsync, () => !IsAnyBusy && !IsChannelPending);

    /// <summary>
    /// Rollback requires yt-dlp to be installed, in addition to nothing else running.
    /// </summary>
    public AsyncCommand RollbackYtDlpCommand =>
        _rollback ??= new AsyncCommand(RollbackAsync, () => !IsAnyBusy && Row(ComponentKind.YtDlp).IsInstalled);

    /// <summary>Installs every required component that is missing.</summary>
    public AsyncCommand InstallMissingCommand =>
        _installMissing ??= new AsyncCommand(
            InstallMissingAsync,
            () => !IsAnyBusy && HasMissingRequired && (!IsChannelPending || Row(ComponentKind.YtDlp).IsInstalled));

    public string? MessageTitle
    {
        get => _messageTitle;
        private set
        {
            // HasMessage follows only the title, so a message with text but no title stays hidden.
            if (Set(ref _messageTitle, value))
                Raise(nameof(HasMessage));
        }
    }

    public string? MessageText
    {
        get => _messageText;
        private set => Set(ref _messageText, value);
    }

    public InfoBarSeverity MessageSeverity
    {
        get => _messageSeverity;
        private set => Set(ref _messageSeverity, value);
    }

    public bool HasMessage => _messageTitle is not null;

    /// <summary>
    /// Clearing the title alone hides the bar; the next Show overwrites the severity and text.
    /// </summary>
    public void DismissMessage() => MessageTitle = null;

    /// <summary>
    /// First throws if the kind is missing from Rows; every call here passes yt-dlp, which Order
    /// contains.
    /// </summary>
    private ComponentRow Row(ComponentKind kind) => Rows.First(r => r.Kind == kind);

    private ComponentStatus SafeStatus(ComponentKind kind)
    {
        try
        {
            // Any failure is logged and replaced by a status that carries only the kind.
            return Owner.Backend.Components.GetStatus(kind);
        }
        catch (Exception ex)
        {
            Log.Warn($"Reading the {kind} status failed", ex);
            return new ComponentStatus { Kind = kind };
        }
    }

    private void Show(InfoBarSeverity severity, string? title, string? text = null)
    {
        // After Dispose, results from operations still running are dropped instead of raising
        // property changes.
        if (_disposed)
            return;
        MessageSeverity = severity;
        MessageTitle = title;
        MessageText = text;
    }

    /// <summary>Stops the running operation.</summary>
    internal void CancelRunning() => _operation?.Cancel();

    /// <summary>
    /// A cancellation exception counts as a user stop only if this operation's token was cancelled;
    /// one from anywhere else falls through to the failure branch.
    /// </summary>
    private static bool WasCancelled(Exception ex, CancellationTokenSource operation) =>
        ex is OperationCanceledException && operation.IsCancellationRequested;

    /// <summary>Runs work for one row: busy state, progress, and the refreshed status after.</summary>
    private async Task RunAsync(
        ComponentRow row,
        CancellationTokenSource operation,
        Func<IProgress<ComponentProgress>, CancellationToken, Task> work)
    {
        // The busy count rises before the row is marked busy, so the page commands stay disabled
        // for the whole run.
        SetBusy(1);
        row.IsBusy = true;
        try
        {
            // Progress<T> posts each report to the context captured here; reports that arrive
            // after Dispose are dropped.
            Progress<ComponentProgress> progress = new(p =>
            {
                if (!_disposed)
                    row.Report(p);
            });
            await work(progress, operation.Token);
        }
        finally
        {
            // This runs on success, failure and cancellation alike. Busy is cleared first, which
            // resets progress; then the row rereads its status, and the count drops, re-enabling
            // commands.
            row.IsBusy = false;
            row.Update(SafeStatus(row.Kind));
            SetBusy(-1);
        }
    }

    private CancellationTokenSource BeginOperation()
    {
        // A new operation replaces the current one without cancelling it. The IsAnyBusy checks on
        // every command keep runs from overlapping.
        CancellationTokenSource operation = new();
        _operation = operation;
        return operation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // The field is cleared only if no later operation replaced it, so cancel keeps targeting
        // the newest run. The source is disposed either way.
        if (ReferenceEquals(_operation, operation))
            _operation = null;
        operation.Dispose();
    }

    private void SetBusy(int delta)
    {
        // The count changes even after Dispose so it stays balanced; only the notifications are
        // skipped.
        _busy += delta;
        if (_disposed)
            return;
        // HasMissingRequired is raised as well, because a finished run may have changed a row's
        // installed state.
        Raise(nameof(IsAnyBusy), nameof(HasMissingRequired));
        RaiseCommands();
    }

    private void RaiseCommands()
    {
        _update?.RaiseCanExecuteChanged();
        _rollback?.RaiseCanExecuteChanged();
        _installMissing?.RaiseCanExecuteChanged();
        // Row commands also read page state, such as busy and channel pending, so they are
        // evaluated again too.
        foreach (ComponentRow row in Rows)
            row.RaiseCommands();
    }

    private async Task UpdateYtDlpAsync()
    {
        ComponentRow row = Row(ComponentKind.YtDlp);
        DismissMessage();

        CancellationTokenSource operation = BeginOperation();
        try
        {
            string? version = null;
            await RunAsync(row, operation, async (progress, ct) =>
                version = await Backend.UpdateYtDlpAsync(progress, ct));

            // Null from the backend means nothing newer was found, so the current status text is
            // shown instead of a new version.
            if (version is null)
                Show(InfoBarSeverity.Success, Loc.Get("S.Options.Components.UpToDate"), row.StatusText);
            else
                Show(InfoBarSeverity.Success, Loc.Format("S.Options.Components.Updated", version));
        }
        catch (Exception ex) when (WasCancelled(ex, operation))
        {
            // Cancelling shows an informational stop rather than an error.
            Show(InfoBarSeverity.Informational, Loc.Get("S.Options.Components.UpdateStopped"));
        }
        catch (Exception ex)
        {
            Log.Warn("Updating yt-dlp failed", ex);
            Show(InfoBarSeverity.Error, Loc.Get("S.Options.Components.UpdateFailed"), Loc.Get("S.Options.Components.FailedBody"));
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private async Task RollbackAsync()
    {
        ComponentRow row = Row(ComponentKind.YtDlp);
        DismissMessage();

        CancellationTokenSource operation = BeginOperation();
        try
        {
            bool done = false;
            // The progress reporter is not used, so the row stays indeterminate for the whole
            // rollback.
            await RunAsync(row, operation, async (_, ct) => done = await Backend.RollbackYtDlpAsync(ct));
            // False means there is no earlier version to go back to, shown as a warning. On
            // success, the text embeds the status that RunAsync has already reread.
            if (done)
                Show(InfoBarSeverity.Success, Loc.Format("S.Options.Components.RolledBack", row.StatusText));
            else
                Show(InfoBarSeverity.Warning, Loc.Get("S.Options.Components.NoPrevious"));
        }
        catch (Exception ex) when (WasCancelled(ex, operation))
        {
            Show(InfoBarSeverity.Informational, Loc.Get("S.Options.Components.UpdateStopped"));
        }
        catch (Exception ex)
        {
            Log.Warn("Rolling yt-dlp back failed", ex);
            Show(InfoBarSeverity.Error, Loc.Get("S.Options.Components.RollbackFailed"), Loc.Get("S.Options.Components.FailedBody"));
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>Installs one component, wiring its buttons to live progress.</summary>
    internal async Task InstallAsync(ComponentRow row)
    {
        DismissMessage();
        CancellationTokenSource operation = BeginOperation();
        try
        {
            await RunAsync(row, operation, (progress, ct) => Backend.InstallAsync(row.Kind, progress, ct));
            // RunAsync has already reread this row's status, so the row shows the new install when
            // the message appears.
            Show(InfoBarSeverity.Success, Loc.Format("S.Options.Components.InstalledOne", row.Name));
        }
        catch (Exception ex) when (WasCancelled(ex, operation))
        {
            Show(InfoBarSeverity.Informational, Loc.Format("S.Options.Components.InstallStopped", row.Name));
        }
        catch (Exception ex)
        {
            Log.Warn($"Installing {row.Kind} failed", ex);
            Show(InfoBarSeverity.Error, Loc.Format("S.Options.Components.InstallFailed", row.Name), Loc.Get("S.Options.Components.FailedBody"));
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>Installs every missing required component, one after the other.</summary>
    private async Task InstallMissingAsync()
    {
        DismissMessage();
        // The list is fixed before any install starts, so status events during the run do not
        // change what gets installed.
        List<ComponentRow> missing = [.. Rows.Where(r => !r.IsOptional && !r.IsInstalled)];

        List<string> failed = [];
        CancellationTokenSource operation = BeginOperation();
        try
        {
            // One token covers all the installs, and the rows are installed in Rows order.
            // Cancelling stops the current install and abandons the rest, while other failures are
            // collected so the remaining components still install.
            foreach (ComponentRow row in missing)
            {
                try
                {
                    await RunAsync(row, operation, (progress, ct) => Backend.InstallAsync(row.Kind, progress, ct));
                }
                catch (Exception ex) when (WasCancelled(ex, operation))
                {
                    Show(InfoBarSeverity.Informational, Loc.Format("S.Options.Components.InstallStopped", row.Name));
                    // Returning here still runs EndOperation in the finally block, and it skips
                    // the summary below.
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Installing {row.Kind} failed", ex);
                    failed.Add(row.Name);
                }
            }
        }
        finally
        {
            EndOperation(operation);
        }

        // Failures are summarized in one error; for example, two failed tools appear in one
        // message, joined by ", ".
        if (failed.Count == 0)
            Show(InfoBarSeverity.Success, Loc.Get("S.Options.Components.AllInstalled"));
        else
            Show(InfoBarSeverity.Error, Loc.Format("S.Options.Components.InstallFailed", string.Join(", ", failed)), Loc.Get("S.Options.Components.FailedBody"));
    }

    /// <summary>Status updates can arrive from other parts of the app while this is open.</summary>
    private void OnStatusChanged(ComponentStatus status)
    {
        // Handling runs through _ui. The disposed check sits inside the callback because the page
        // can close before the callback runs.
        _ui.Run(() =>
        {
            if (_disposed)
                return;
            ComponentRow? row = Rows.FirstOrDefault(r => r.Kind == status.Kind);
            // Rows in the middle of an operation are skipped, since RunAsync rereads their status
            // when the operation finishes.
            if (row is null || row.IsBusy)
                return;
            row.Update(status);
            Raise(nameof(HasMissingRequired));
            _installMissing?.RaiseCanExecuteChanged();
            _rollback?.RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// Raises IsChannelPending and evaluates every command again, because the update,
    /// install-missing and yt-dlp install commands all depend on it.
    /// </summary>
    internal void OnDraftChanged()
    {
        Raise(nameof(IsChannelPending));
        RaiseCommands();
    }

    internal override void OnShown()
    {
        // Showing the page again rereads the status of idle rows; busy rows get theirs from
        // RunAsync when they finish.
        foreach (ComponentRow row in Rows.Where(r => !r.IsBusy))
            row.Update(SafeStatus(row.Kind));
        Raise(nameof(HasMissingRequired), nameof(IsChannelPending));
    }

    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        // The rows raise their localized texts again, and the message is dismissed because it was
        // formatted in the previous language.
        foreach (ComponentRow row in Rows)
            row.Refresh();
        DismissMessage();
    }

    protected override void OnLoad(AppSettings s)
    {
        // Any value other than "stable" in any casing, including null, becomes "nightly".
        _appliedChannel = NormalizeChannel(s.Media.YtDlpChannel);
    }

    public override void WriteTo(AppSettings s)
    {
    }

    /// <summary>
    /// The committed channel becomes the new baseline, so a combo that matches it is no longer
    /// pending.
    /// </summary>
    internal override void OnApplied(AppSettings committed)
    {
        _appliedChannel = NormalizeChannel(committed.Media.YtDlpChannel);
        OnDraftChanged();
    }

    private static string NormalizeChannel(string? channel) =>
        string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "nightly";

    public override void Dispose()
    {
        // The flag is set first so that callbacks already queued see it; unsubscribing stops new
        // ones from arriving.
        _disposed = true;
        Backend.StatusChanged -= OnStatusChanged;
    }
}
