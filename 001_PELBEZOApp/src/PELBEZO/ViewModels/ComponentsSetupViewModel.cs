/*
 * Backs a window that downloads and installs a chosen set of media components, with an optional
 * Deno row added when Deno is absent. The caller must start the work with RunAsync, which installs
 * every included, uninstalled row at once through InstallRowAsync. Each row gets its own token
 * source linked to one shared lifetime source, so Cancel or a window close stops every download
 * while unchecking the optional row stops only that one. Progress callbacks update the row, record
 * byte samples for a speed estimate and refresh TotalText. Finish settles State to Done or Failed
 * once no row is working, and Close raises CloseRequested at most once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Media;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// 下载/安装组件的进度窗口。窗口合上或手动取消都 Cancel()；窗口必须响应 CloseRequested (bool success)。
/// </summary>
public sealed class ComponentsSetupViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// How long a Done window stays open before closing itself when AutoClose is set; cancelling
    /// _lifetime ends the wait.
    /// </summary>
    private static readonly TimeSpan AutoCloseDelay = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Progress samples older than this are dropped, so the speed reflects about the last three
    /// seconds.
    /// </summary>
    private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(3);

    private readonly IComponentManager _components;
    private readonly TimeProvider _time;
    /// <summary>
    /// Parent of every per-row token source; cancelling it stops all installs and any pending auto
    /// close.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Per-row token sources, so unchecking the optional row can cancel just its download; always
    /// accessed under a lock on itself.
    /// </summary>
    private readonly Dictionary<ComponentRowViewModel, CancellationTokenSource> _running = new();
    /// <summary>
    /// Pairs of (timestamp, bytes received so far across the run rows) used by Rate.
    /// </summary>
    private readonly Queue<(long ticks, long bytes)> _samples = new();
    /// <summary>
    /// Rows started in the current run; TotalText and RunReceived sum over these rather than over
    /// all rows.
    /// </summary>
    private readonly HashSet<ComponentRowViewModel> _runRows = [];
    private SetupState _state;
    private bool _closed;
    private bool _disposed;
    /// <summary>
    /// When set, Rate returns this value instead of computing one from _samples.
    /// </summary>
    private double? _sampleRate;

    public ObservableCollection<ComponentRowViewModel> Rows { get; } = [];

    public ComponentsSetupViewModel(IComponentManager components, IEnumerable<ComponentKind> kinds,
        bool offerDeno, TimeProvider? time = null)
    {
        _components = components;
        _time = time ?? TimeProvider.System;
        // Rows follow the order of ComponentCatalog.All, not the order of kinds, and each kind
        // appears once.
        var wanted = kinds.Distinct().ToHashSet();
        foreach (var kind in ComponentCatalog.All.Where(wanted.Contains))
        {
            var row = new ComponentRowViewModel(kind, false);
            row.Refresh(components);
            Rows.Add(row);
        }
        // 可选 Deno：不挡主依赖（默认不勾）
        if (offerDeno && !wanted.Contains(ComponentKind.Deno) && components.GetPath(ComponentKind.Deno) is null)
        {
            // Marked optional and unchecked, so it is left out of RunAsync until the user ticks
            // it.
            var optional = new ComponentRowViewModel(ComponentKind.Deno, true) { IsIncluded = false };
            optional.Refresh(components);
            // Ticking or unticking this row starts or cancels its install through
            // OnOptionalChanged.
            optional.PropertyChanged += OnOptionalChanged;
            Rows.Add(optional);
        }
        // 需要安装的都先显示等待
        foreach (var row in Rows.Where(r => !r.IsInstalled && r.IsIncluded))
        {
            row.State = ComponentRowState.Waiting;
        }
        // Retry reruns the whole install and is enabled only after a failure.
        RetryCommand = new AsyncRelayCommand(RunAsync, () => State == SetupState.Failed);
        CancelCommand = new RelayCommand(Cancel);
        ContinueCommand = new RelayCommand(() => Close(true), () => State == SetupState.Done);
        // Ticking an unticked row lets OnOptionalChanged start it; a row that is already ticked
        // but not installed or working is started directly.
        InstallOptionalCommand = new RelayCommand(p =>
        {
            // A parameter that is not an optional row, including null, falls back to every
            // optional row.
            var selected = p as ComponentRowViewModel is { IsOptional: true } row ? [row]
                : Rows.Where(r => r.IsOptional).ToList();
            foreach (var item in selected.Where(r => !r.IsInstalled && !r.IsWorking))
            {
                if (!item.IsIncluded) item.IsIncluded = true; else _ = IncludeOptionalAsync(item);
            }
        }, _ => CanInstallOptional);
        // A static event, so the subscription keeps this object reachable until Dispose removes
        // it.
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public SetupState State
    {
        get => _state;
        private set
        {
            // Set returns false when the value is unchanged, so the dependent notifications fire
            // only on real transitions.
            if (!Set(ref _state, value)) return;
            Raise(nameof(IsInstalling));
            Raise(nameof(IsDone));
            Raise(nameof(IsFailed));
            Raise(nameof(TotalText));
            Raise(nameof(Heading));
            Raise(nameof(Message));
            Raise(nameof(CanInstallOptional));
            // Asks WPF to raise RequerySuggested so bound commands re-check CanExecute predicates
            // that depend on State.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsInstalling => State == SetupState.Installing;
    public bool IsDone => State == SetupState.Done;
    public bool IsFailed => State == SetupState.Failed;
    public bool AutoClose { get; init; }

    // 本次真正要装的（点击安装时勾选可变）—— 总量随勾选更新
    private IEnumerable<ComponentRowViewModel> PendingRows =>
        Rows.Where(r => r.IsIncluded && !r.IsBundled && (r.State != ComponentRowState.Installed || r.IsWorking));

    public string Heading => Loc.Get(State switch
    {
        SetupState.Done => "S.Media.Setup.Done.Title",
        SetupState.Failed => "S.Media.Setup.Failed.Title",
        _ => "S.Media.Setup.Heading"
    });

    public string Message => Loc.Get(State == SetupState.Failed ? "S.Media.Setup.Failed.Msg" : "S.Media.Setup.Intro");

    /// <summary>
    /// While installing, shows received/total bytes plus speed and time left; otherwise the size
    /// still to download, or an empty string.
    /// </summary>
    public string TotalText
    {
        get
        {
            // 非下载阶段返回空串
            if (State != SetupState.Installing) return "";
            // 安装中优先显示实际进度
            var running = RunRows;
            var received = RunReceived();
            // Progress text needs at least one run row still working; once every row has finished,
            // the pending total is shown instead.
            if (running.Count > 0 && received > 0 && running.Any(r => r.IsWorking))
            {
                var total = running.Sum(Size);
                // Example: total 50 MB, received 20 MB, rate 10 MB/s gives 30 MB / 10 MB/s = 3
                // seconds left.
                return Rate is { } rate && rate > 0
                    ? Loc.Format("S.Media.Setup.Progress",
                        Format.Bytes(received), Format.Bytes(total), Format.Speed(rate),
                        Loc.Duration(Math.Max(0, total - received) / rate))
                    : Loc.Format("S.Media.Setup.ProgressNoRate", Format.Bytes(received), Format.Bytes(total));
            }
            var pendingTotal = PendingRows.Sum(Size);
            return pendingTotal > 0 ? Loc.Format("S.Media.Setup.Total", Format.Bytes(pendingTotal)) : "";
        }
    }

    /// <summary>
    /// Uses the size reported during download when known, otherwise the catalog estimate.
    /// </summary>
    private static long Size(ComponentRowViewModel r) => r.TotalBytes > 0 ? r.TotalBytes : ComponentCatalog.DownloadBytes(r.Kind);
    private List<ComponentRowViewModel> RunRows => _runRows.Where(r => r.IsIncluded && !r.IsBundled).ToList();
    /// <summary>
    /// Installed rows count their full size and others are capped at it, so received never exceeds
    /// total.
    /// </summary>
    private long RunReceived() => RunRows.Sum(r => r.IsInstalled ? Size(r) : Math.Min(r.ReceivedBytes, Size(r)));

    internal double? Rate
    {
        get
        {
            if (_sampleRate is { } sample) return sample;
            // A speed needs two samples to compare.
            if (_samples.Count < 2) return null;
            var (startTicks, startBytes) = _samples.Peek();
            var (endTicks, endBytes) = _samples.Last();
            var seconds = _time.GetElapsedTime(startTicks, endTicks).TotalSeconds;
            // Spans under half a second give no speed; a drop in bytes counts as zero. Example:
            // 1,000,000 then 4,000,000 bytes 1.5 s apart gives 2,000,000 bytes per second.
            return seconds < 0.5 ? null : Math.Max(0, endBytes - startBytes) / seconds;
        }
    }

    /// <summary>
    /// Registers the rows now working as run rows and fixes the displayed speed to the given value.
    /// </summary>
    internal void ShowSampleRate(double bytesPerSecond)
    {
        foreach (var row in Rows.Where(r => r.IsIncluded && !r.IsBundled && r.IsWorking)) _runRows.Add(row);
        _sampleRate = bytesPerSecond;
        Raise(nameof(TotalText));
    }
    public ICommand RetryCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand InstallOptionalCommand { get; }
    public bool CanInstallOptional => State == SetupState.Done && Rows.Any(r => r.IsOptional && !r.IsInstalled && !r.IsWorking);

    public event Action<bool>? CloseRequested;

    /// <summary>
    /// Optional rows are ignored; with no required rows this is true.
    /// </summary>
    public bool Succeeded => Rows.Where(r => !r.IsOptional).All(r => r.IsInstalled);

    public async Task<bool> RunAsync()
    {
        State = SetupState.Installing;
        // Clears the previous run's samples and run rows so a retry starts its totals and speed
        // from zero.
        _samples.Clear();
        _runRows.Clear();
        // Rows already working, such as an optional install in progress, are skipped so no row is
        // started twice.
        await Task.WhenAll(Rows.Where(r => r.IsIncluded && !r.IsInstalled && !r.IsWorking).Select(InstallRowAsync).ToList());
        Finish();
        return Succeeded;
    }

    private void Finish()
    {
        // Returns early while any row still works, so whichever install ends last settles the
        // state; after Close it does nothing.
        if (_closed || Rows.Any(r => r.IsWorking)) return;
        if (!Succeeded)
        {
            State = SetupState.Failed;
            Raise(nameof(TotalText));
            return;
        }
        // Already Done, so the auto close is not scheduled a second time.
        if (State == SetupState.Done) return;
        State = SetupState.Done;
        Raise(nameof(TotalText));
        if (AutoClose) _ = CloseSoonAsync();
    }

    private async Task InstallRowAsync(ComponentRowViewModel row)
    {
        // Progress<T> posts callbacks to the synchronization context captured here, so row updates
        // run on the thread that created it.
        var progress = new Progress<ComponentProgress>(p =>
        {
            row.Report(p);
            OnProgress();
        });
        // Cancelled either by _lifetime or by this row's own source, which OnOptionalChanged looks
        // up in _running.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        lock (_running) { _running[row] = cts; }
        _runRows.Add(row);
        try
        {
            await _components.EnsureAsync(row.Kind, progress, cts.Token);
            // Row state is re-read from the manager rather than assumed installed.
            row.Refresh(_components);
        }
        catch (OperationCanceledException) { row.Refresh(_components); }
        catch (Exception ex) when (ex is Pelbezo.Core.Engine.DownloadException or System.Net.Http.HttpRequestException
            or System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The row shows the failure and the window offers Retry (Finish sees a row not installed).
            Log.Warn($"Installing {row.Name} failed", ex);
            row.SetFailure(ex);
        }
        finally
        {
            // Removed before the using disposes the source, so an untick after this point finds
            // nothing to cancel.
            lock (_running) { _running.Remove(row); }
        }
    }

    private void OnProgress()
    {
        var now = _time.GetTimestamp();
        // Each callback records the current total; the loop below drops samples older than
        // RateWindow but keeps at least two.
        _samples.Enqueue((now, RunReceived()));
        while (_samples.Count > 2 && _time.GetElapsedTime(_samples.Peek().ticks, now) > RateWindow) _samples.Dequeue();
        Raise(nameof(TotalText));
    }

    private async void OnOptionalChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to IsIncluded changes and ignores them once the window has closed.
        if (e.PropertyName != nameof(ComponentRowViewModel.IsIncluded) || sender is not ComponentRowViewModel row || _closed) return;
        Raise(nameof(TotalText));
        if (row.IsIncluded) await IncludeOptionalAsync(row);
        else
        {
            CancellationTokenSource? cts;
            // The lookup is locked; the cancel runs outside the lock, and a row that never started
            // simply has no entry.
            lock (_running) { _running.TryGetValue(row, out cts); }
            cts?.Cancel();
            // An unticked row that had not started returns to NotInstalled instead of staying
            // Waiting.
            if (row.State == ComponentRowState.Waiting) row.State = ComponentRowState.NotInstalled;
        }
    }

    private async Task IncludeOptionalAsync(ComponentRowViewModel row)
    {
        if (_closed || row.IsInstalled || row.IsWorking) return;
        // A Done window goes back to Installing so progress text and commands follow the optional
        // install.
        if (State == SetupState.Done) State = SetupState.Installing; // 勾选的 Deno 单独安装
        await InstallRowAsync(row);
        // Settles the state again once the optional install ends.
        Finish();
    }

    private async Task CloseSoonAsync()
    {
        try
        {
            await Task.Delay(AutoCloseDelay, _lifetime.Token);
            // Checks again because an optional install started during the delay moves State back
            // to Installing.
            if (State == SetupState.Done) Close(true);
        }
        catch (OperationCanceledException) { }
    }

    public void Cancel()
    {
        if (_closed) return;
        _lifetime.Cancel();
        // Reports success only if the run had reached Done with every required row installed.
        Close(Succeeded && State == SetupState.Done);
    }

    private void Close(bool success)
    {
        if (_closed) return;
        // Setting this first makes every later Close, Cancel, Finish and optional change a no-op.
        _closed = true;
        CloseRequested?.Invoke(success);
    }

    /// <summary>
    /// 窗口还活着才取消后台下载；点「完成」后已经 Close，不会误取消。
    /// </summary>
    public void OnWindowClosed()
    {
        // After Continue or auto close the window is already closed, so nothing is cancelled here.
        if (_closed) return;
        _lifetime.Cancel();
        Close(Succeeded && State == SetupState.Done);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Rows and localized texts are re-raised so bindings pick up the new language.
        foreach (var row in Rows) row.RaiseTexts();
        Raise(nameof(TotalText));
        Raise(nameof(Heading));
        Raise(nameof(Message));
    }

    public void Dispose()
    {
        // Safe to call twice; it unsubscribes the static event, then cancels and disposes the
        // shared lifetime source.
        if (_disposed) return;
        _disposed = true;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
