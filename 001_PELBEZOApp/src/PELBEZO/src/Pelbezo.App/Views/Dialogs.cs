using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Services.Integration;
using Pelbezo.App.ViewModels;
using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.App.ViewModels.Media;
using Pelbezo.App.ViewModels.Settings;
using Pelbezo.App.Views.Downloads;
using Pelbezo.App.Views.Media;
using Pelbezo.App.Views.Settings;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;
using Microsoft.Win32;

namespace Pelbezo.App.Views.Dialogs;

/// <summary>Lazy app host for dialogs opened from anywhere in the UI.</summary>
public static class Dialogs
{
    private static readonly Dictionary<Guid, ProgressWindow> ProgressWindows = new();
    private static readonly Dictionary<Guid, CompleteWindow> CompleteWindows = new();

    private static IDownloadsServices? _downloadServices;

    internal static IDownloadsServices DownloadServices
    {
        get => _downloadServices ??= AppDownloadsServices.Instance;
        set
        {
            _downloadServices = value;
            // Dropping the current coordinator makes the next use of Completion build a new one on
            // the services just set. Without this, completions would still go through the old
            // services.
            CompletionCoordinator.ResetCurrent();
        }
    }

    /// <summary>
    /// This app's side of the core's completion handling: posts to the UI thread and opens
    /// the completion and power-action windows.
    /// </summary>
    private sealed class AppCompletionUi : ICompletionUi
    {
        public void Post(Action action) => AppHost.UiDispatcher.BeginInvoke(action);
        public void ShowComplete(Guid downloadId) => Dialogs.ShowComplete(downloadId);

        public Task<bool> ConfirmPowerActionAsync(CompletionAction action)
        {
            var vm = new PowerCountdownViewModel(action, seconds: PowerCountdownViewModel.DefaultSeconds, skipCountdown: true);
            var window = new PowerCountdownWindow(vm);

            // Continuations run asynchronously, so code awaiting the answer does not run inside
            // the window's Closed handler.
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A null result, as when the window is closed without choosing, counts as "no".
            window.Closed += (_, _) => answer.TrySetResult(vm.Result == true);

            window.Show();
            window.Activate();
            return answer.Task;
        }
    }

    /// <summary>
    /// The coordinator, built on first use, since it posts to the UI thread.
    /// </summary>
    private static CompletionCoordinator Completion =>
        CompletionCoordinator.HasCurrent ? CompletionCoordinator.Current
            : CompletionCoordinator.Current = new CompletionCoordinator(DownloadServices, new AppCompletionUi());

    /// <summary>
    /// Wires the core's completion handling to this UI.
    /// </summary>
    public static void StartDownloadCompletionHandling() => OnUiAsync(() => _ = Completion);

    /// <summary>Whether the app would really put up the completion window for this item too.</summary>
    public static bool WillShowCompleteDialog(DownloadItem item) =>
        CompletionCoordinator.HasCurrent
            ? CompletionCoordinator.Current!.ShowsCompleteDialog(item)
            : DownloadServices.Settings.General.ShowCompleteDialog && item.QueueId == null;

    /// <summary>Keeps the completion window from appearing for this download.</summary>
    public static void SuppressCompleteDialog(Guid downloadId)
    {
        // Before any coordinator exists, this does nothing, and the suppression is not remembered
        // for a coordinator built later.
        if (CompletionCoordinator.HasCurrent)
            CompletionCoordinator.Current!.SuppressCompleteDialog(downloadId);
    }

    /// <summary>The explicit add-URL dialog.</summary>
    public static NewDownloadRequest? ShowAddUrl(Window? owner, string? prefillUrl)
    {
        // Blocks the calling thread until the dialog closes and the request is read.
        return OnUi(() =>
        {
            var services = DownloadServices;
            // Builds the coordinator before anything can be queued from this dialog.
            _ = Completion;
            var vm = new AddUrlViewModel(services, prefillUrl);
            var win = new AddUrlWindow(vm, services);
            Place(win, owner);
            win.ShowDialog();
            return vm.Result;
        });
    }

    /// <summary>
    /// Probes the URL (type, size, suggested file name, resume support) and shows the result
    /// before queuing, so the user can change the destination. Non-modal; the task resolves
    /// with the user's choice when the window closes. Calls from any other thread are
    /// marshaled onto the dispatcher.
    /// </summary>
    public static Task<FileInfoResult> ShowFileInfoAsync(Window? owner, NewDownloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var dispatcher = AppHost.UiDispatcher;
        if (!dispatcher.CheckAccess())
            return dispatcher.InvokeAsync(() => ShowFileInfoAsync(owner, request)).Task.Unwrap();

        var services = DownloadServices;
        // Builds the coordinator before anything can be queued from this window.
        _ = Completion;
        var vm = new FileInfoViewModel(services, request);
        var win = new FileInfoWindow(vm, services);

        var tcs = new TaskCompletionSource<FileInfoResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        win.Closed += (_, _) =>
        {
            // The result is set before the media picker opens. Code awaiting the task gets the
            // choice whether or not a picker follows.
            tcs.TrySetResult(vm.Result);

            if (vm.MediaPickerRequested)
                OpenMediaPicker(vm.CurrentRequest);
        };

        Place(win, owner);
        ShowModeless(win);
        // Probing starts only after the window is shown, so the user sees the window while results
        // come in.
        vm.StartProbe();
        return tcs.Task;
    }

    /// <summary>
    /// Shows the progress window for this transfer. Watching more transfers cascades further
    /// along the screen. The same item's window is brought forward instead of duplicated.
    /// </summary>
    public static void ShowProgress(Guid downloadId)
    {
        OnUiAsync(() =>
        {
            if (ProgressWindows.TryGetValue(downloadId, out var existing))
            {
                Activate(existing);
                return;
            }

            var services = DownloadServices;
            var item = services.Find(downloadId);
            if (item == null) return; // Gone entirely (cancelled and cleaned up): no window.

            // A transfer that already finished gets its completion handling instead of an
            // empty progress window.
            if (item.Status == DownloadStatus.Completed)
            {
                // Not awaited. The coordinator handles the rest on its own.
                Completion.HandleCompletedAsync(downloadId);
                return;
            }

            var vm = new ProgressViewModel(services, Completion, downloadId);
            var win = new ProgressWindow(vm,
                onCompleted: done => Completion.HandleCompletedAsync(done.Id),
                onRefresh: p => ShowRefreshAddress(ProgressWindows.GetValueOrDefault(p.Id), p.Id),
                true);

            ProgressWindows[downloadId] = win;
            win.Closed += (_, _) => ProgressWindows.Remove(downloadId);

            // The window was already added, so the first one open gets index 0 and keeps its
            // default placement. The second gets index 1 and moves 28 pixels.
            Cascade(win, ProgressWindows.Count - 1);
            // A window only takes focus when the user is already in this app, so it does not pull
            // focus away from another application.
            win.ShowActivated = IsAppActive();
            win.Show();
        });
    }

    /// <summary>
    /// Once the transfer is finished, show a completion window.
    /// </summary>
    public static void ShowComplete(Guid downloadId)
    {
        OnUiAsync(() =>
        {
            if (CompleteWindows.TryGetValue(downloadId, out var existing))
            {
                Activate(existing);
                return;
            }

            // This download was put into a batch whose own finish sound already covered it.
            if (Completion.IsCompleteDialogSuppressed(downloadId))
                return;

            var services = DownloadServices;
            var item = services.Find(downloadId);
            // Items that were removed or are not in the completed state get no completion window.
            if (item == null || item.Status != DownloadStatus.Completed) return; // Only finished ones.

            var win = new CompleteWindow(new CompleteViewModel(services, item), services);
            CompleteWindows[downloadId] = win;
            win.Closed += (_, _) => CompleteWindows.Remove(downloadId);

            win.ShowActivated = IsAppActive();
            win.Show();
        });
    }

    /// <summary>
    /// Batch download dialog, optionally filled with the given text.
    /// </summary>
    public static void ShowBatch(Window? owner, string? initialText)
    {
        OnUiAsync(() =>
        {
            var services = DownloadServices;
            _ = Completion;
            var vm = new BatchViewModel(services, initialText);
            var win = new BatchWindow(vm, services);
            Place(win, owner);
            win.ShowDialog();
        });
    }

    /// <summary>
    /// Clipboard link might be fresh, ask user whether to pick it up or ignore it.
    /// Returns true if user chose to pick up.
    /// </summary>
    public static bool AskClipboardUrl(string url)
    {
        return OnUi(() =>
        {
            // A blank address is declined without showing a prompt.
            if (string.IsNullOrWhiteSpace(url)) return false;

            var services = DownloadServices;
            var vm = new ClipboardPromptViewModel(services, url);
            new ClipboardPromptWindow(vm, services).ShowDialog();
            return vm.Result;
        });
    }

    /// <summary>Show properties for this transfer.</summary>
    public static void ShowProperties(Window? owner, Guid downloadId)
    {
        OnUiAsync(() =>
        {
            var services = DownloadServices;
            var item = services.Find(downloadId);
            if (item == null) return;

            var win = new PropertiesWindow(new PropertiesViewModel(services, item), services);
            Place(win, owner);
            win.ShowDialog();
        });
    }

    /// <summary>Change the address of this transfer.</summary>
    public static void ShowRefreshAddress(Window? owner, Guid downloadId)
    {
        OnUiAsync(() =>
        {
            var services = DownloadServices;
            var item = services.Find(downloadId);
            if (item == null) return;

            var win = new RefreshAddressWindow(new RefreshAddressViewModel(services, item), services);
            Place(win, owner);
            win.ShowDialog();
        });
    }

    /// <summary>Move/rename this transfer's storage: move file to another folder or rename it.</summary>
    public static void ShowMoveRename(Window? owner, Guid downloadId)
    {
        OnUiAsync(() =>
        {
            var services = DownloadServices;
            var item = services.Find(downloadId);
            if (item == null) return;

            var win = new MoveRenameWindow(new MoveRenameViewModel(services, item), services);
            Place(win, owner);
            win.ShowDialog();
        });
    }

    /// <summary>
    /// Set transfer speed limit now (in bytes per second).
    /// Returns the dialog's result.
    /// </summary>
    public static long? AskSpeedLimit(Window? owner, long currentBytesPerSecond)
    {
        return OnUi(() =>
        {
            var vm = new SpeedLimitViewModel(currentBytesPerSecond);
            var win = new SpeedLimitWindow(vm);
            Place(win, owner);
            win.ShowDialog();
            return vm.Result;
        });
    }

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    private static T OnUi<T>(Func<T> func)
    {
        var dispatcher = AppHost.UiDispatcher;
        if (!dispatcher.CheckAccess())
            return dispatcher.Invoke(func);
        return func();
    }

    /// <summary>Runs the action now when on the UI thread, otherwise posts it there.</summary>
    private static void OnUiAsync(Action action)
    {
        var dispatcher = AppHost.UiDispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }
        // Does not wait. Any exception from the action is raised on the UI thread, not back to the
        // caller.
        dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Centers the window over its owner, or over the main window when that is showing;
    /// with neither, the window stands on its own in the taskbar.
    /// </summary>
    private static void Place(Window window, Window? owner)
    {
        // A minimized main window is passed over, since centering over it would not put the dialog
        // anywhere useful.
        var target = owner is { IsVisible: true }
            ? owner
            : AppHost.MainWindow is { IsVisible: true } main && main.WindowState != WindowState.Minimized
                ? main
                : null;

        // A window cannot be its own owner, so that case takes the unowned path.
        if (target != null && target != window)
        {
            window.Owner = target;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return;
        }

        // No owner, so the window needs its own taskbar button and icon to be found again.
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowInTaskbar = true;
        if (window is PelbezoWindow styled)
            styled.ShowIcon = true;
    }

    /// <summary>
    /// Shows the window without blocking. A window without an owner is briefly made topmost
    /// so it comes up in front of other applications.
    /// </summary>
    private static void ShowModeless(Window window)
    {
        window.Show();
        if (window.Owner == null)
        {
            window.Topmost = true;
            window.Activate();
            // Topmost is cleared at idle priority, after the show and activate have been
            // processed. Left set, the window would stay above every other application.
            window.Dispatcher.BeginInvoke(() => window.Topmost = false, DispatcherPriority.ApplicationIdle);
            return;
        }
        window.Activate();
    }

    private static void Activate(Window window)
    {
        // A minimized window is restored first; otherwise Activate would leave it minimized.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }

    /// <summary>Offsets each further window a step down and to the right, wrapping after eight.</summary>
    private static void Cascade(Window window, int index)
    {
        if (index <= 0) return;

        var area = SystemParameters.WorkArea;
        // Examples: index 3 gives 84 pixels, index 8 wraps back to 0, and index 9 gives 28.
        var offset = 28 * (index % 8);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Horizontally centered in the work area plus the offset. The top edge sits one fifth of
        // the way down.
        window.Left = area.Left + (area.Width - window.Width) / 2 + offset;
        window.Top = area.Top + area.Height / 5 + offset;
    }

    /// <summary>Whether any of this app's windows currently has focus.</summary>
    private static bool IsAppActive()
    {
        var app = System.Windows.Application.Current;
        if (app == null) return false;
        // False when no window of this app is active, including while the app is shutting down and
        // Current is null.
        return app.Windows.OfType<Window>().Any(w => w.IsActive);
    }

    private static void OpenMediaPicker(NewDownloadRequest request)
    {
        ShowMediaPicker(new MediaPickerRequest
        {
            PageUrl = request.Url,
            Referrer = request.Referrer,
            UserAgent = request.UserAgent,
            Source = request.Source
        });
    }

    /// <summary>
    /// Shows the media picker modeless on the UI thread. Calls from other threads are
    /// posted there without blocking the caller.
    /// </summary>
    public static void ShowMediaPicker(MediaPickerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var dispatcher = AppHost.UiDispatcher;
        if (!dispatcher.CheckAccess())
        {
            // Posted rather than invoked, so the caller does not wait for the window.
            dispatcher.BeginInvoke(() => ShowMediaPicker(request));
            return;
        }

        // A request for a page that already has an open picker is handed to that picker; if it
        // doesn't take the request, the request's cookies file is deleted. Requests with their
        // own callbacks always open their own window.
        if (request.AddDownload == null && request.Closed == null
            && !string.IsNullOrWhiteSpace(request.PageUrl))
        {
            var open = OpenPickers.FirstOrDefault(w =>
                SamePage(w.ViewModel.PageUrl, request.PageUrl));
            if (open != null)
            {
                // A request the open picker refuses is dropped here, so its cookies file is
                // removed rather than left on disk.
                if (!open.ViewModel.AdoptRequest(request))
                {
                    NetscapeCookieWriter.TryDelete(request.CookiesFile);
                }
                BringToFront(open);
                return;
            }
        }

        // The service lambdas below capture this variable. They read it when called, which happens
        // after the window is assigned further down.
        MediaPickerWindow? window = null;

        var services = new PickerServices
        {
            EnsureComponentsAsync = _ => EnsureComponentsAsync(window, ExtractionComponents),
            PrefetchMergeTool = PrefetchFfmpeg,
            IsMergeToolReady = () => AppHost.Core.Components.GetPath(ComponentKind.Ffmpeg) != null,
            EnsureMergeToolAsync = WaitForFfmpegAsync,
            SetUpMergeToolAsync = _ => EnsureComponentsAsync(window, ComponentKind.Ffmpeg),
            PickFolder = start => PickFolder(window, start, Loc.Get("S.Media.BrowseTitle")),
            ShowExtensionHelp = () => ShowExtensionHelp(window),
            CopyText = CopyToClipboard,
            ShowRegistration = () => ShowRegistration(window),
            ShowProgress = ShowProgress,
            OpenUrl = ShellLauncher.Open,
            ReadClipboardText = ReadClipboardText
        };
        var vm = new MediaPickerViewModel(request,
            CoreMediaPickerBackend.FromApp(),
            ThumbnailLoader,
            services);

        window = new MediaPickerWindow(vm);
        // Placed over the main window when that is showing.
        if (AppHost.MainWindow is { IsVisible: true } main && main.WindowState != WindowState.Minimized)
            window.PlaceOver(main);
        // Tracked until closed, so later requests for the same page find this window.
        OpenPickers.Add(window);
        window.Closed += (_, _) => OpenPickers.Remove(window);

        window.Show();
        window.Activate();
    }

    /// <summary>Pickers that are open now, so a request for the same page reuses its window.</summary>
    private static readonly List<MediaPickerWindow> OpenPickers = new();

    /// <summary>
    /// Every component the media picker deals with. One serialized job in ComponentSetupGate
    /// handles them; setups must never overlap, since they would fight over the install folder.
    /// </summary>
    private static readonly ComponentKind[] MediaComponents =
        { ComponentKind.YtDlp, ComponentKind.Deno, ComponentKind.Ffmpeg };

    /// <summary>The components the picker needs to read a page's media.</summary>
    private static readonly ComponentKind[] ExtractionComponents =
        { ComponentKind.YtDlp, ComponentKind.Deno };

    private static readonly ComponentSetupGate ComponentSetup = new();

    /// <summary>
    /// Makes sure the listed components are present, installing any that are missing
    /// behind one progress window.
    /// The whole dialog is dispatched onto the UI thread: called from the backend on a
    /// background thread, the window would otherwise be created with no dispatcher.
    /// Returns true once all of them are installed; cancelling the work
    /// leaves the installed parts installed and reports false. An empty list means
    /// every media component.
    /// </summary>
    public static Task<bool> EnsureComponentsAsync(Window? owner, params ComponentKind[] kinds)
    {
        var dispatcher = AppHost.UiDispatcher;
        if (!dispatcher.CheckAccess())
            return dispatcher.InvokeAsync(() => EnsureComponentsAsync(owner, kinds)).Task.Unwrap();

        var components = AppHost.Core.Components;
        // An empty or null list means every media component. Duplicates are removed, so (Ffmpeg,
        // Ffmpeg) becomes a single Ffmpeg.
        var wanted = (kinds is { Length: > 0 } ? kinds : MediaComponents).Distinct().ToArray();

        return ComponentSetup.EnsureAsync(
            ready: () => wanted.All(k => components.GetPath(k) != null),
            runSetup: async () =>
            {
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                var vm = new ComponentsSetupViewModel(components, wanted, AppHost.Core.Settings.Current.Media.UseDeno)
                {
                    AutoClose = true
                };
                var window = new ComponentsSetupWindow(vm, true);
                if (owner is { IsVisible: true })
                {
                    window.Owner = owner;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window.ShowInTaskbar = true;
                }
                // Success needs the window to report success and every wanted component to have a
                // path on disk afterwards.
                window.Closed += (_, _) => done.TrySetResult(window.Succeeded && wanted.All(k => components.GetPath(k) != null));
                window.Show();
                window.Activate();

                return await done.Task;
            });
    }

    private static readonly object FfmpegGate = new();
    private static Task? _ffmpegPrefetch;

    /// <summary>
    /// Kicks off the (large) FFmpeg download in the background as soon as the picker opens,
    /// so merging is usually ready by the time it's needed. It reports nothing, since no window
    /// is open to report to at that point.
    /// A no-op if FFmpeg is already installed or a prefetch is already running.
    /// </summary>
    private static void PrefetchFfmpeg()
    {
        var components = AppHost.Core.Components;
        // Checking first avoids taking the lock when FFmpeg is already there.
        if (components.GetPath(ComponentKind.Ffmpeg) != null) return;

        lock (FfmpegGate)
        {
            // Only a prefetch still running blocks a new one. After a finished or failed attempt,
            // the next call starts another.
            if (_ffmpegPrefetch is { IsCompleted: false }) return;

            _ffmpegPrefetch = Task.Run(async () =>
            {
                try
                {
                    // Not tied to any window or token, so closing the picker does not stop the
                    // download.
                    await components.EnsureAsync(ComponentKind.Ffmpeg, null, CancellationToken.None)
                        .ConfigureAwait(false);
                    Log.Info("FFmpeg was installed in the background");
                }
                catch (Exception ex) when (ex is DownloadException or OperationCanceledException or ObjectDisposedException)
                {
                    Log.Warn($"Getting FFmpeg in the background failed: {ex.Message}");
                }
            });
        }
    }

    /// <summary>
    /// Makes sure FFmpeg is (or becomes) installed, for the picker: returns at once when it already is,
    /// otherwise starts the background prefetch and installs it with progress reported.
    /// Cancellation propagates as OperationCanceledException.
    /// </summary>
    private static async Task<bool> WaitForFfmpegAsync(IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        var components = AppHost.Core.Components;
        if (components.GetPath(ComponentKind.Ffmpeg) != null) return true;

        // Starts the untokened background download as well. Cancelling ct stops only the awaited
        // install below, not that prefetch.
        PrefetchFfmpeg();
        try
        {
            await components.EnsureAsync(ComponentKind.Ffmpeg, progress, ct);
            return true;
        }
        catch (DownloadException ex)
        {
            Log.Warn($"FFmpeg could not be installed: {ex.Message}");
            return false;
        }
    }

    private static DiskThumbnailLoader? _thumbnailLoader;

    /// <summary>The picker's thumbnail pipeline, built on first use.</summary>
    private static DiskThumbnailLoader ThumbnailLoader => _thumbnailLoader ??= new DiskThumbnailLoader(
        AppHost.Core.Paths.ThumbnailCacheDir,
        () => AppHost.Core.Settings.Current,
        maxSize: 384);

    private static bool SamePage(string a, string b) =>
        string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    private static void BringToFront(Window win)
    {
        // Restores a minimized window before activating it, so it actually comes into view.
        if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
        win.Show();
        win.Activate();
    }

    /// <summary>
    /// Folder picker, starting in the given folder when it exists. Returns null when cancelled.
    /// </summary>
    private static string? PickFolder(Window? owner, string? start, string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };
        try
        {
            // A start folder that is missing or can't be checked leaves the dialog at its default
            // folder.
            if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
                dialog.InitialDirectory = start;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { }

        // A null owner shows the folder dialog without an owner.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>Clipboard might be busy for a moment, ignore instead of failing.</summary>
    private static void CopyToClipboard(string? text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex) when (ex is ExternalException or COMException)
        {
            Log.Debug($"Clipboard busy: {ex.Message}");
        }
    }

    private static string? ReadClipboardText()
    {
        try
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch (Exception ex) when (ex is ExternalException or COMException)
        {
            Log.Debug($"Clipboard busy: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Options window. Modal; only one open at a time,
    /// use "page" to open that specific page.
    /// </summary>
    public static void ShowOptions(Window? owner, string? page = null)
    {
        // An open Options window is reused and switched to the requested page.
        if (SettingsDialogs.ActivateExisting<OptionsWindow>(w => w.ViewModel.SelectPage(page))) return;

        // The backend is disposed when this method returns. That is only after the user closes the
        // window, because ShowModal blocks until then.
        using var backend = new CoreOptionsBackend(AppHost.Core, AppHost.State);
        // The lambdas capture the variable, not its current value. They see the window once it is
        // assigned below.
        OptionsWindow? window = null;

        var actions = new OptionsActions
        {
            ShowRegistration = () => ShowRegistration(window),
            ShowExtensionHelp = () => ShowExtensionHelp(window),
            ShowThirdPartyNotices = () => SettingsDialogs.ShowThirdPartyNotices(window),
            CheckForUpdates = () => UpdateService.CheckNowAsync(window, silent: false),
            // Category editor; true when the user confirmed it.
            EditCategory = editor => SettingsDialogs.ShowModal(new Settings.CategoryEditorWindow(editor), window) == true
        };

        var vm = new OptionsViewModel(backend, new WindowSettingsShell(() => window), actions);
        vm.SelectPage(page);

        window = new OptionsWindow(vm);
        SettingsDialogs.ShowModal(window, owner);
    }

    /// <summary>Scheduler and queue manager; only one open at a time.</summary>
    public static void ShowScheduler(Window? owner, string? queueId = null)
    {
        // An open scheduler is reused and switched to the requested queue.
        if (SettingsDialogs.ActivateExisting<SchedulerWindow>(w => w.ViewModel.SelectQueue(queueId))) return;

        using var backend = new CoreSchedulerBackend(AppHost.Core);
        SchedulerWindow? window = null;
        // Asks for a queue name, given the current name and the names already in use.
        var vm = new SchedulerViewModel(backend, new WindowSettingsShell(() => window),
            askQueueName: (current, used) =>
            {
                var input = new QueueNameViewModel(current, used);
                // Cancelling returns null. A confirmed name comes back trimmed.
                return SettingsDialogs.ShowModal(new QueueNameWindow(input), window) == true
                    ? input.Name.Trim()
                    : null;
            });
        vm.SelectQueue(queueId);

        window = new SchedulerWindow(vm);
        SettingsDialogs.ShowModal(window, owner);
    }

    /// <summary>
    /// Grabber window: lists all links found on a web page with checkboxes and
    /// filters for quick selection. It is shown modeless alongside the main window.
    /// </summary>
    public static void ShowGrabber(GrabberRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only a bare page address is matched to an open window; an explicit link list
        // always gets a window of its own.
        var open = System.Windows.Application.Current?.Windows
            .OfType<GrabberWindow>()
            .FirstOrDefault(w =>
                request.Links is not { Count: > 0 }
                && !string.IsNullOrWhiteSpace(request.PageUrl)
                && string.Equals(w.ViewModel.PageUrl, request.PageUrl, StringComparison.OrdinalIgnoreCase));

        if (open != null)
        {
            open.Activate();
            return;
        }

        GrabberWindow? window = null;
        var backend = new CoreGrabberBackend(AppHost.Core, () => window);
        var vm = new GrabberViewModel(backend, new WindowSettingsShell(() => window), request);
        window = new GrabberWindow(vm);
        SettingsDialogs.ShowModeless(window, AppHost.MainWindow);

        // Opened for a page address alone: scan it at once instead of waiting for a button click.
        if (request.Links is not { Count: > 0 } && Uri.TryCreate(request.PageUrl, UriKind.Absolute, out _)
            && vm.ScanCommand.CanExecute(null))
            vm.ScanCommand.Execute(null);
    }

    /// <summary>About window with registration info; only one open at a time.</summary>
    public static void ShowAbout(Window? owner)
    {
        if (SettingsDialogs.ActivateExisting<AboutWindow>()) return;

        AboutWindow? window = null;
        var backend = new CoreLicenseBackend(AppHost.Core.License);
        var vm = new AboutViewModel(backend, new WindowSettingsShell(() => window),
            () => ShowRegistration(window),
            () => SettingsDialogs.ShowThirdPartyNotices(window));
        window = new AboutWindow(vm);
        SettingsDialogs.ShowModal(window, owner);
    }

    /// <summary>Entering and validating a registration key.</summary>
    public static void ShowRegistration(Window? owner)
    {
        // The free build has no key to enter, so this goes to the About window instead.
        if (!ProductFeatures.LicensingEnabled)
        {
            ShowAbout(owner);
            return;
        }

        if (SettingsDialogs.ActivateExisting<RegistrationWindow>()) return;

        RegistrationWindow? window = null;
        var vm = new RegistrationViewModel(new CoreLicenseBackend(AppHost.Core.License),
            new WindowSettingsShell(() => window));
        window = new RegistrationWindow(vm);
        SettingsDialogs.ShowModal(window, owner);
    }

    /// <summary>
    /// Keyboard shortcuts reference; only one open at a time.
    /// </summary>
    public static void ShowShortcuts(Window? owner)
    {
        if (SettingsDialogs.ActivateExisting<ShortcutsWindow>())
            return;

        SettingsDialogs.ShowModal(new ShortcutsWindow(new ShortcutsViewModel()), owner);
    }

    /// <summary>
    /// Guide for installing the browser extension. Only one open at a time.
    /// </summary>
    public static void ShowExtensionHelp(Window? owner)
    {
        if (SettingsDialogs.ActivateExisting<ExtensionHelpWindow>()) return;

        // Disposed after the modal window closes.
        using var backend = new CoreExtensionHelpBackend(AppHost.State, AppHost.Core.Paths);
        ExtensionHelpWindow? window = null;
        var vm = new ExtensionHelpViewModel(backend, new WindowSettingsShell(() => window));
        window = new ExtensionHelpWindow(vm);
        SettingsDialogs.ShowModal(window, owner);
    }
}
