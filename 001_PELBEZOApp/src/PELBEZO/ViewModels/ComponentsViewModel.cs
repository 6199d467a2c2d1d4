/*
 * Lists every catalog component as a row, reads each one's state from the component manager, and
 * gives each row one primary action: install when missing, update for an installed yt-dlp, and
 * none otherwise. Install and update run through the manager, report progress to the row and share
 * one lifetime token. When either finishes, the row is refreshed and every row's action is
 * rebuilt. Manager status events are applied on the captured UI context, and language changes
 * refresh the texts. Dispose unhooks both events and cancels any running download.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Pelbezo.App.Localization;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// 设置 → 媒体与组件页：组件清单（名称/版本/状态/体积/许可证/操作）。
/// </summary>
public sealed class ComponentsViewModel : ViewModelBase, IDisposable
{
    private readonly IComponentManager _components;
    /// <summary>
    /// Captured in the constructor. When it is null, status events are applied on whatever thread
    /// raises them.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _ui;
    private readonly CancellationTokenSource _lifetime = new();   // 窗口关闭时取消进行中的下载（不阻塞关闭）
    private bool _disposed;

    public ObservableCollection<ComponentRowViewModel> Rows { get; } = [];

    public ComponentsViewModel(IComponentManager components)
    {
        _components = components;
        _ui = System.Threading.SynchronizationContext.Current;
        foreach (var kind in ComponentCatalog.All)
        {
            var row = new ComponentRowViewModel(kind, kind == ComponentKind.Deno);
            row.Refresh(components);
            Rows.Add(row);
        }
        UpdateCommands();
        components.StatusChanged += OnStatusChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public string LicenseText => Loc.Get("S.Media.Comp.License");

    /// <summary>
    /// Rebuilds each row's action from its current IsInstalled value and from freshly localized
    /// strings. It must run after any install state change and after a language switch.
    /// </summary>
    private void UpdateCommands()
    {
        foreach (var row in Rows)
        {
            if (!row.IsInstalled)
            {
                row.PrimaryText = Loc.Get("S.Media.Comp.Install");
                row.PrimaryKind = ComponentRowViewModel.PrimaryAction.Install;
                row.PrimaryCommand = new AsyncRelayCommand(() => InstallAsync(row));
            }
            else if (row.Kind == ComponentKind.YtDlp)
            {
                row.PrimaryText = Loc.Get("S.Media.Comp.Update");
                row.PrimaryKind = ComponentRowViewModel.PrimaryAction.Update;
                row.PrimaryCommand = new AsyncRelayCommand(() => UpdateAsync(row));
            }
            else { row.PrimaryCommand = null; row.PrimaryKind = ComponentRowViewModel.PrimaryAction.None; row.PrimaryText = ""; }
            row.RaiseStatus();
        }
    }

    public async Task InstallAsync(ComponentRowViewModel row)
    {
        row.ErrorDetail = null;
        row.State = ComponentRowState.Connecting;
        try
        {
            // Progress<T> captures the current synchronization context when created, so Report
            // calls arrive on the UI thread. The token is cancelled by Dispose.
            await _components.EnsureAsync(row.Kind, new Progress<ComponentProgress>(row.Report), _lifetime.Token);
            row.Refresh(_components);
        }
        catch (OperationCanceledException) { row.Refresh(_components); }
        catch (Exception ex) when (ex is DownloadException or HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warn($"Installing {row.Name} failed: {ex.Message}");
            row.SetFailure(ex);
        }
        UpdateCommands();
    }

    public async Task UpdateAsync(ComponentRowViewModel row)
    {
        row.ErrorDetail = null;
        row.State = ComponentRowState.Connecting;
        string? version;
        try { version = await _components.UpdateYtDlpAsync(new Progress<ComponentProgress>(row.Report), _lifetime.Token); }
        catch (OperationCanceledException) { row.Refresh(_components); return; }
        catch (Exception ex) when (ex is DownloadException or HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Warn($"Updating yt-dlp failed: {ex.Message}");
            // The status is refreshed first, and the error detail and failure message are then set
            // on top of it.
            row.Refresh(_components);
            row.ErrorDetail = ex.Message;                      // 详情里完整错误
            row.ShowStatus(Loc.Get("S.Media.Comp.UpdateFailed"));
            UpdateCommands();
            return;
        }
        row.Refresh(_components);
        // A null version means nothing newer was installed, so the message shows the refreshed
        // current version instead.
        row.ShowStatus(version is not null
            ? Loc.Format("S.Media.Comp.Updated", version)
            : Loc.Format("S.Media.Comp.UpToDate", row.Version ?? ""));
        UpdateCommands();
    }

    private void OnStatusChanged(ComponentStatus status)
    {
        void Apply()
        {
            if (_disposed) return;                              // 投递到 UI 线程时窗口可能已关闭
            var row = Rows.FirstOrDefault(r => r.Kind == status.Kind);
            if (row is null || row.IsWorking) return;           // 用户操作进行中，进度事件已经反映
            row.Refresh(_components);
            UpdateCommands();
        }
        // Apply runs inline when there is no UI context or we are already on it; otherwise it is
        // posted, which is why Apply checks _disposed again.
        if (_ui is null || System.Threading.SynchronizationContext.Current == _ui) Apply();
        else _ui.Post(_ => Apply(), null);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        UpdateCommands();
        foreach (var row in Rows) row.RaiseTexts();
        Raise(nameof(LicenseText));
    }

    public void Dispose()
    {
        // The guard makes repeat calls harmless; Cancel on an already disposed token source would
        // throw.
        if (_disposed) return;
        _disposed = true;
        _components.StatusChanged -= OnStatusChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        // A running install or update then sees OperationCanceledException and refreshes its row.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
