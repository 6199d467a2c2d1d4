/*
 * Holds sample download rows and shows them through a filtered, sortable collection view. Which
 * rows appear is decided by the selected category node's predicate together with the search text.
 * Commands change row status or queue membership, or only log their name, and each change ends in
 * OnRowsChanged, which refreshes category texts, status-bar texts and command availability. The
 * selection comes in from the window through SetSelection and decides whether most commands can
 * run. Callers build an instance with CreatePopulated or CreateEmpty, may then call
 * StartSimulation to advance downloading rows on a dispatcher timer, and call Dispose to stop the
 * timer and unsubscribe from the static LanguageChanged event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Themes;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Models;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
// The media views' command asks again through RequerySuggested, which this model raises whenever the samples change.
using DesignCommand = Pelbezo.App.ViewModels.Media.RelayCommand;

namespace Pelbezo.App.ViewModels.Design;

/// <summary>The main window's view model for the design preview: sample downloads and queues, a
/// simulated transfer clock, and commands that change the samples or only log their name.</summary>
public sealed class DesignMainViewModel : DesignObservable, IMainViewModel, IDisposable
{
    /// <summary>
    /// Source collection behind _view. Removing a row fires CollectionChanged, which runs
    /// OnRowsChanged, so the delete commands do not call it themselves.
    /// </summary>
    private readonly ObservableCollection<DesignDownloadRow> _rows;
    /// <summary>
    /// Cast to ListCollectionView because Sort sets its CustomSort.
    /// </summary>
    private readonly ListCollectionView _view;
    private readonly List<DesignCategoryNode> _categories;
    private readonly List<DesignQueueItem> _queues;
    private DesignCategoryNode _selectedCategory;
    private DesignDownloadRow? _selectedDownload;
    /// <summary>
    /// Always an array holding only DesignDownloadRow instances; most CanExecute checks read it.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<DesignDownloadRow> _selection =
        System.Array.Empty<DesignDownloadRow>();
    private string _searchText = "";
    /// <summary>
    /// Null until the first column-header sort.
    /// </summary>
    private string? _sortColumn;
    private bool _sortDescending;

    private bool _toolbar = true, _categoriesVisible = true, _details = true, _statusBar = true;
    private bool _limiter;
    /// <summary>
    /// Non-null only while the simulation runs; StartSimulation checks it so a second call does not
    /// start another timer.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Tick counter; every fourth tick (once a second at 250 ms) samples speed histories and runs
    /// OnRowsChanged.
    /// </summary>
    private int _tick;

    /* A literal seed keeps the graph reproducible across artboards. */
    private readonly Random _random = new(20261017);

    /// <summary>
    /// Seeded in CreatePopulated and appended on every fourth tick of SimulateTick with the summed
    /// speed of downloading rows.
    /// </summary>
    public SpeedHistory TotalSpeedHistory { get; } = new(60);

    /// <summary>
    /// Private; instances come only from CreatePopulated and CreateEmpty.
    /// </summary>
    private DesignMainViewModel(
        IEnumerable<DesignDownloadRow> rows,
        List<DesignQueueItem> queues)
    {
        _queues = queues;
        _rows = new ObservableCollection<DesignDownloadRow>(rows);
        _view = (ListCollectionView)CollectionViewSource.GetDefaultView(_rows);
        // The filter can run before _selectedCategory is assigned, which is why Matches tests it
        // for null.
        _view.Filter = o => o is DesignDownloadRow r && Matches(r);
        // Must follow the _rows and _queues assignments, because the nodes' predicates and count
        // delegates close over both.
        _categories = BuildCategories();
        // Index 0 is the "all" group, whose predicate accepts every row, so the view needs no
        // refresh after this.
        _selectedCategory = _categories[0];
        _selectedCategory.IsSelected = true;

        // Changing a row's Status does not fire this event, so the commands that change status
        // call OnRowsChanged themselves.
        _rows.CollectionChanged += (_, _) => OnRowsChanged();

        /* Download menu */
        AddUrlCommand = Log("AddUrl");

        // Only rows whose CanStart is true are started; the command is enabled when at least one
        // selected row can start.
        ResumeCommand = new DesignCommand(() => ForSelection(static r => { if (r.CanStart) r.Status = DownloadStatus.Downloading; }), () => _selection.Any(r => r.CanStart));

        StopCommand = new DesignCommand(() => ForSelection(static r => { if (r.IsActive) r.Status = DownloadStatus.Stopped; }), () => _selection.Any(r => r.IsActive));

        StopAllCommand = new DesignCommand(() =>
        {
            foreach (var r in _rows.Where(static r => r.IsActive).ToArray()) r.Status = DownloadStatus.Stopped;
            OnRowsChanged();
        }, () => _rows.Any(static r => r.IsActive));

        DeleteCommand = new DesignCommand(() =>
        {
            foreach (var r in _selection.ToArray()) _rows.Remove(r);
            // Clears the selection so SelectedDownload becomes null and commands requery.
            SetSelection(System.Array.Empty<IDownloadRow>());
        }, () => _selection.Count > 0);

        DeleteCompletedCommand = new DesignCommand(() =>
        {
            // Iterates a snapshot, since each Remove changes _rows and fires OnRowsChanged.
            foreach (var r in _rows.Where(static r => r.Status == DownloadStatus.Complete).ToArray()) _rows.Remove(r);
        }, () => _rows.Any(static r => r.Status == DownloadStatus.Complete));

        /* Tasks */
        OptionsCommand = Log("Options");

        SchedulerCommand = Log("Scheduler");

        // A non-queue parameter falls back to _queues[0], the main queue created by CreateQueues.
        StartQueueCommand = new DesignCommand(p =>
        {
            ((p as DesignQueueItem) ?? _queues[0]).IsRunning = true;
            OnRowsChanged();
        });
        StopQueueCommand = new DesignCommand(p =>
        {
            // A queue parameter stops only that queue; any other parameter stops every queue.
            foreach (var q in p is DesignQueueItem one ? [one] : _queues) q.IsRunning = false;
            OnRowsChanged();
        });

        /* Tools */
        GrabberCommand = Log("Grabber");

        DownloadVideoCommand = Log("DownloadVideo");

        BatchDownloadCommand = Log("BatchDownload");

        BatchFromClipboardCommand = Log("BatchFromClipboard");

        ShowDropTargetCommand = Log("ShowDropTarget");

        ImportTextCommand = Log("ImportText");
        ImportExternalDownloadsCommand = Log("ImportExternalDownloads");
        ExportTextCommand = Log("ExportText");

        /* File / File toolbar */
        ExitCommand = new DesignCommand(() => Application.Current?.MainWindow?.Close());

        // Open, Open With, Open Folder, Move/Rename, Refresh Address and Properties only log, but
        // their CanExecute still follows the selection.
        OpenCommand = new DesignCommand(() => Log("Open").Execute(null), () => CanOpen());
        OpenWithCommand = new DesignCommand(() => Log("OpenWith").Execute(null), () => CanOpenWith());
        OpenFolderCommand = new DesignCommand(() => Log("OpenFolder").Execute(null), () => _selectedDownload is not null);
        MoveRenameCommand = new DesignCommand(() => Log("MoveRename").Execute(null), () => _selection.Count == 1);
        // Restarts every selected row whatever its status, and resets progress and speed to zero
        // through SetLive(0, 0).
        RedownloadCommand = new DesignCommand(() => ForSelection(static r => { r.Status = DownloadStatus.Downloading; r.SetLive(0, 0); }), () => _selection.Count > 0);
        // Needs exactly one selected row, and that row must not be Complete.
        RefreshAddressCommand = new DesignCommand(() => Log("RefreshAddress").Execute(null), () => _selection.Count == 1 && _selection[0].Status != DownloadStatus.Complete);
        // Copies the URL of SelectedDownload, the first selected row; a busy clipboard is only
        // logged.
        CopyAddressCommand = new DesignCommand(() => { if (_selectedDownload is { } download) TrySetClipboard(download.Url); }, () => _selectedDownload is not null);
        PropertiesCommand = new DesignCommand(() => Log("Properties").Execute(null), () => _selection.Count == 1);

        ResumeAllCommand = new DesignCommand(() =>
        {
            foreach (var r in _rows.Where(static r => r.CanStart).ToArray()) r.Status = DownloadStatus.Downloading;
            OnRowsChanged();
        }, () => _rows.Any(static r => r.CanStart));
        // Active rows become Stopped, startable rows become Downloading, and any other row keeps
        // its status.
        ToggleStartPauseCommand = new DesignCommand(() => ForSelection(static r =>
            r.Status = r.IsActive ? DownloadStatus.Stopped : r.CanStart ? DownloadStatus.Downloading : r.Status), () => _selection.Count > 0);

        /* Queue / Speed limiter menus */
        AddToQueueCommand = new DesignCommand(p =>
        {
            // CanExecute is already false for a non-queue parameter; this guard also covers a
            // direct Execute call.
            if (p is not DesignQueueItem q) return;
            // RefreshTexts lets the row's queue text pick up the new assignment.
            ForSelection(r => { r.Queue = q; r.RefreshTexts(); });
        }, p => p is DesignQueueItem && _selection.Count > 0);
        RemoveFromQueueCommand = new DesignCommand(() =>
        {
            ForSelection(static r => { r.Queue = null; r.RefreshTexts(); });
        }, () => _selection.Any(static r => r.IsQueued));
        // The limit parameter only goes into the log message.
        SetSpeedLimitCommand = new DesignCommand(p => Log($"SetSpeedLimit {p}").Execute(null), _ => _selection.Count > 0);

        ActivateCommand = new DesignCommand(p => Log("Activate").Execute(p));

        SortCommand = new DesignCommand(p => Sort(p as string));
        // Logs the URL count when the parameter is a string list; any other parameter logs an
        // empty count.
        AddUrlsCommand = new DesignCommand(p => Log($"AddUrls {(p as System.Collections.Generic.IReadOnlyList<string>)?.Count}").Execute(null));
        PasteUrlsCommand = Log("PasteUrls");

        // Enabled only while there is search text to clear.
        ClearSearchCommand = new DesignCommand(() => SearchText = "", () => _searchText.Length > 0);

        SpeedLimiterSettingsCommand = Log("SpeedLimiterSettings");

        /* Customization menu */
        SetThemeCommand = new DesignCommand(p =>
        {
            // Raises ThemeSetting so bindings re-read the new mode's setting value.
            ThemeManager.SetMode(ThemeManager.ParseMode(p as string));
            Raise(nameof(ThemeSetting));
        });
        // The language change comes back through LanguageChanged into OnLanguageChanged.
        SetLanguageCommand = new DesignCommand(p => LocalizationManager.SetLanguage(p as string));

        /* Help */
        HelpCommand = Log("Help");
        KeyboardShortcutsCommand = Log("KeyboardShortcuts");
        CheckUpdatesCommand = Log("CheckUpdates");
        ExtensionHelpCommand = Log("ExtensionHelp");
        EnterLicenseCommand = Log("EnterLicense");
        BuyCommand = Log("Buy");
        AboutCommand = Log("About");

        /* A language switch rebinds every language-backed string this view model holds. */
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>A window full of sample downloads with running queues, the first row selected.</summary>
    public static DesignMainViewModel CreatePopulated()
    {
        // Only the main queue starts running.
        var queues = CreateQueues(mainRunning: true);
        // The sample rows get the same queue instances, and the queue category nodes match rows
        // against them by reference.
        var shell = new DesignMainViewModel(SampleDownloads.Create(queues), queues);
        foreach (var sample in SampleDownloads.TotalSpeedSamples()) shell.TotalSpeedHistory.Add(sample);
        var first = shell._rows[0];
        // Selecting the first row sets SelectedDownload and requeries commands.
        shell.SetSelection([first]);
        return shell;
    }

    /// <summary>A first run: no downloads, every queue stopped, and the extension not installed.</summary>
    public static DesignMainViewModel CreateEmpty() => new([], CreateQueues(mainRunning: false))
    {
        ExtensionStateOverride = Views.Shell.ExtensionConnectionState.NotInstalled
    };

    /// <summary>
    /// Three queues: main and sync take their titles from resource keys, while night has an empty
    /// key and a literal name.
    /// </summary>
    private static List<DesignQueueItem> CreateQueues(bool mainRunning) =>
    [
        new DesignQueueItem("main", "S.Queue.Main", null, CategoryIconKind.MainQueue) { IsRunning = mainRunning },
        new DesignQueueItem("sync", "S.Queue.Sync", null, CategoryIconKind.SyncQueue),
        new DesignQueueItem("night", "", "Night downloads", CategoryIconKind.CustomQueue),
    ];

    /// The connection state the design model shows, null for the default.
    internal Views.Shell.ExtensionConnectionState? ExtensionStateOverride { get; init; }

    /// <summary>
    /// Filtered and sorted view for the list; Rows below is the unfiltered collection.
    /// </summary>
    public ICollectionView Downloads => _view;

    public IReadOnlyList<ICategoryNode> Categories => _categories;

    public IReadOnlyList<IQueueItem> Queues => _queues;

    public IReadOnlyList<DesignDownloadRow> Rows => _rows;

    public ICategoryNode SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Ignores other ICategoryNode types and the node that is already selected, so
            // re-clicking a node does not refresh the view.
            if (value is not DesignCategoryNode node || ReferenceEquals(node, _selectedCategory)) return;
            _selectedCategory = node;
            Raise(nameof(SelectedCategory));
            // Refreshing the view runs Matches again with the new node's predicate.
            _view.Refresh();
            RaiseListState();
        }
    }

    public IDownloadRow? SelectedDownload => _selectedDownload;

    /// <summary>Called by the window's SelectionChanged handler with the selected rows.</summary>
    public void SetSelection(IReadOnlyList<IDownloadRow> rows)
    {
        // Copied into a new array, so later changes to the caller's list do not alter the
        // selection.
        _selection = rows.OfType<DesignDownloadRow>().ToArray();
        var first = _selection.FirstOrDefault();
        // SelectedDownload is raised only when the first row changes, but commands always requery
        // because the count may have changed.
        if (!ReferenceEquals(first, _selectedDownload))
        {
            _selectedDownload = first;
            Raise(nameof(SelectedDownload));
        }

        CommandManager.InvalidateRequerySuggested();
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string; an unchanged value returns early without
            // refreshing.
            if (!Set(ref _searchText, value ?? "", nameof(SearchText))) return;
            _view.Refresh();
            RaiseListState();
        }
    }

    /// <summary>
    /// Reflects the view after filtering, so it can be true while HasAnyDownloads is also true, for
    /// example when the search hides every row.
    /// </summary>
    public bool IsListEmpty => _view.IsEmpty;

    public bool HasAnyDownloads => _rows.Count > 0;

    public string? SortColumn => _sortColumn;

    public bool SortDescending => _sortDescending;

    public string TotalSpeedText
    {
        get
        {
            // Sums only Downloading rows; a total of zero shows the idle text.
            var total = _rows.Where(r => r.Status == DownloadStatus.Downloading).Sum(r => r.Speed);
            return total > 0 ? Loc.Speed(total) : Loc.Get("S.StatusBar.Idle");
        }
    }

    public string ActiveText =>
        Loc.Format("S.StatusBar.Active", _rows.Count(r => r.IsActive));

    public string QueuedText =>
        Loc.Format("S.StatusBar.Queued", _rows.Count(r => r.Status == DownloadStatus.Queued));

    public bool IsAnyQueueRunning => _queues.Any(static q => q.IsRunning);

    public string QueueStateText
    {
        get
        {
            // Names the first running queue in list order; with none running, the stopped text is
            // shown.
            var running = _queues.FirstOrDefault(static q => q.IsRunning);
            return running is null ? Loc.Get("S.StatusBar.QueuesStopped") : Loc.Format("S.StatusBar.QueueRunning", running.Name);
        }
    }

    /// <summary>
    /// Fixed sample values rather than a real disk query.
    /// </summary>
    public string FreeSpaceText =>
        Loc.Format("S.StatusBar.FreeSpace", Loc.Bytes(195421011968), "C:");

    public bool IsSpeedLimiterOn
    {
        get => _limiter;
        // SpeedLimiterText is raised only when the flag actually changes.
        set { if (Set(ref _limiter, value, nameof(IsSpeedLimiterOn))) Raise(nameof(SpeedLimiterText)); }
    }

    /// <summary>
    /// The fixed limit passed to Loc.Speed is 64 * 1024 * 8 = 524288.
    /// </summary>
    public string SpeedLimiterText =>
        _limiter
            ? Loc.Format("S.StatusBar.LimiterOn", Loc.Speed(64 * 1024 * 8))
            : Loc.Get("S.StatusBar.LimiterOff");

    /// <summary>
    /// With no override the state is Connected; CreateEmpty sets NotInstalled.
    /// </summary>
    public Views.Shell.ExtensionConnectionState ExtensionState =>
        ExtensionStateOverride ?? Views.Shell.ExtensionConnectionState.Connected;

    /// <summary>
    /// Every state other than Connected and Disconnected maps to the not-installed text.
    /// </summary>
    public string ExtensionStateText =>
        Loc.Get(ExtensionState switch
        {
            Views.Shell.ExtensionConnectionState.Connected => "S.StatusBar.ExtensionConnected",
            Views.Shell.ExtensionConnectionState.Disconnected => "S.StatusBar.ExtensionDisconnected",
            _ => "S.StatusBar.ExtensionNotInstalled"
        });

    public string LicenseText =>
        Loc.Format("S.License.TrialBadge", 23);

    /* View menu and toolbar toggles. */
    public bool IsToolbarVisible { get => _toolbar; set => Set(ref _toolbar, value, nameof(IsToolbarVisible)); }
    public bool IsCategoriesVisible { get => _categoriesVisible; set => Set(ref _categoriesVisible, value, nameof(IsCategoriesVisible)); }
    public bool IsDetailsVisible { get => _details; set => Set(ref _details, value, nameof(IsDetailsVisible)); }
    public bool IsStatusBarVisible { get => _statusBar; set => Set(ref _statusBar, value, nameof(IsStatusBarVisible)); }
    public bool IsDropTargetVisible => false;

    public string ThemeSetting => ThemeManager.ToSettingValue(ThemeManager.Mode);
    public string LanguageSetting => LocalizationManager.Setting;

    public TaskbarItemProgressState TaskbarProgressState
    {
        get
        {
            // Downloading rows take precedence: one downloading row gives Normal even while other
            // rows are in Error.
            if (_rows.Any(static r => r.Status == DownloadStatus.Downloading)) return TaskbarItemProgressState.Normal;
            if (_rows.Any(static r => r.Status == DownloadStatus.Error)) return TaskbarItemProgressState.Error;
            return TaskbarItemProgressState.None;
        }
    }

    public double TaskbarProgressValue
    {
        get
        {
            // Byte-weighted average progress over downloading rows of known size. Example: 100
            // bytes at 0.5 and 300 bytes at 0.1 give (50 + 30) / 400 = 0.2; with no such rows the
            // result is 0.
            var active = _rows.Where(r => r.Status == DownloadStatus.Downloading && r.TotalBytes > 0).ToArray();
            var activeTotal = active.Sum(r => r.TotalBytes);
            return activeTotal == 0
                ? 0
                : active.Sum(r => r.TotalBytes * r.Progress) / activeTotal;
        }
    }

    /* Download menu */
    public ICommand AddUrlCommand { get; }
    public ICommand ResumeCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand StopAllCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand DeleteCompletedCommand { get; }

    /* Tasks */
    public ICommand OptionsCommand { get; }
    public ICommand SchedulerCommand { get; }
    public ICommand StartQueueCommand { get; }
    public ICommand StopQueueCommand { get; }

    /* Tools */
    public ICommand GrabberCommand { get; }
    public ICommand DownloadVideoCommand { get; }
    public ICommand BatchDownloadCommand { get; }
    public ICommand BatchFromClipboardCommand { get; }
    public ICommand ShowDropTargetCommand { get; }
    public ICommand ImportTextCommand { get; }
    public ICommand ImportExternalDownloadsCommand { get; }
    public ICommand ExportTextCommand { get; }

    /* File / File toolbar */
    public ICommand ExitCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand OpenWithCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand MoveRenameCommand { get; }
    public ICommand RedownloadCommand { get; }
    public ICommand RefreshAddressCommand { get; }
    public ICommand CopyAddressCommand { get; }
    public ICommand PropertiesCommand { get; }

    public ICommand ResumeAllCommand { get; }
    public ICommand ToggleStartPauseCommand { get; }

    /* Queue / Speed limiter menus */
    public ICommand AddToQueueCommand { get; }
    public ICommand RemoveFromQueueCommand { get; }
    public ICommand SetSpeedLimitCommand { get; }

    public ICommand ActivateCommand { get; }
    public ICommand SortCommand { get; }
    public ICommand AddUrlsCommand { get; }
    public ICommand PasteUrlsCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand SpeedLimiterSettingsCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetLanguageCommand { get; }

    /* Help */
    public ICommand HelpCommand { get; }
    public ICommand KeyboardShortcutsCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    public ICommand ExtensionHelpCommand { get; }
    public ICommand EnterLicenseCommand { get; }
    public ICommand BuyCommand { get; }
    public ICommand AboutCommand { get; }

    /// <summary>Starts the simulated transfer clock.</summary>
    public void StartSimulation()
    {
        if (_timer is not null) return;
        // Ticks every 250 ms on the calling thread's dispatcher, so this must be called on the UI
        // thread for the ticks to change bound state there.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => SimulateTick(), Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    public void StopSimulation()
    {
        _timer?.Stop();
        // Clearing the field lets StartSimulation create a new timer later.
        _timer = null;
    }

    public void Dispose()
    {
        StopSimulation();
        // The event is static, so without this the manager keeps a reference to the model.
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>One simulation tick.</summary>
    internal void SimulateTick()
    {
        _tick++;
        // Iterates a snapshot because rows that finish change status during the loop.
        foreach (var row in _rows.Where(static r => r.Status == DownloadStatus.Downloading).ToArray())
        {
            // Each tick scales speed by a random factor in [0.93, 1.07) with a floor of 65536; for
            // example 1,000,000 becomes 930,000 to 1,070,000, and a row at speed 0 gets 65536.
            var speed = Math.Max(65536, row.Speed * (0.93 + _random.NextDouble() * 0.14));
            // Adds the bytes of a quarter second as a fraction of the total; Max(1, ...) avoids
            // dividing by zero. Example: 400,000 B/s on 10,000,000 bytes adds 0.01, so 0.5 becomes
            // 0.51.
            var progress = row.Progress + (speed * 0.25) / Math.Max(1, row.TotalBytes);
            if (progress >= 1)
            {
                // On reaching 1 only the status changes; progress, speed and segments are not
                // updated on this tick.
                row.Status = DownloadStatus.Complete;
            }
            else
            {
                row.SetLive(progress, speed);
                // Segments advance by the same quarter second of bytes.
                row.SetSegments(SampleDownloads.AdvanceSegments(row.Segments, row.TotalBytes, speed * 0.25));
                // A row's history gets one sample per second, not one per tick.
                if (_tick % 4 == 0) row.SpeedHistory.Add(speed);
            }
        }

        // Taken after the loop, so rows that finished on this tick are excluded.
        if (_tick % 4 == 0)
            TotalSpeedHistory.Add(_rows.Where(static r => r.Status == DownloadStatus.Downloading).Sum(static r => r.Speed));

        // These two texts update on every tick, while counts, category texts and command states
        // catch up only on every fourth tick.
        Raise(nameof(TotalSpeedText));
        Raise(nameof(TaskbarProgressValue));
        if (_tick % 4 == 0) OnRowsChanged();
    }

    private bool Matches(DesignDownloadRow r)
    {
        // _selectedCategory is still null while the constructor sets the filter, so the null case
        // lets every row through.
        if (_selectedCategory is { } cat && !cat.Predicate(r)) return false;
        // An empty search matches every row. File name and description are compared
        // case-insensitively in the current culture, the URL ordinally ignoring case.
        return _searchText.Length == 0
               || r.FileName.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase)
               || r.Description.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase)
               || r.Url.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A column-header click: the same column again flips the direction.</summary>
    private void Sort(string? column)
    {
        // A null or empty column is ignored and the sort is left unchanged.
        if (string.IsNullOrEmpty(column)) return;
        // Clicking the same column again flips the direction, and a new column always starts
        // ascending. Example: Size gives ascending, Size again descending, Size a third time
        // ascending, then Rate ascending.
        _sortDescending = _sortColumn == column && !_sortDescending;
        _sortColumn = column;
        // Assigning CustomSort makes the view sort again with the new comparer.
        _view.CustomSort = new RowComparer(column, _sortDescending);
        Raise(nameof(SortColumn));
        Raise(nameof(SortDescending));
    }

    private void ForSelection(Action<DesignDownloadRow> action)
    {
        foreach (var r in _selection) action(r);
        // Runs once after all selected rows are changed, not once per row.
        OnRowsChanged();
    }

    /// <summary>Refreshes the category counts, status texts and command states after the rows change.</summary>
    private void OnRowsChanged()
    {
        // Walks every node, children included, so each node's text refreshes for the current rows.
        foreach (var c in _categories.SelectMany(static c => c.SelfAndDescendants())) c.RefreshTexts();
        Raise(nameof(ActiveText));
        Raise(nameof(QueuedText));
        Raise(nameof(QueueStateText));
        Raise(nameof(IsAnyQueueRunning));
        Raise(nameof(TotalSpeedText));
        Raise(nameof(TaskbarProgressState));
        Raise(nameof(TaskbarProgressValue));
        RaiseListState();
        // Makes WPF re-evaluate CanExecute on every command after the row states change.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseListState()
    {
        Raise(nameof(IsListEmpty));
        Raise(nameof(HasAnyDownloads));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Refreshes rows, queues and the root category nodes before RaiseAll.
        foreach (var row in _rows) row.RefreshTexts();
        foreach (var queue in _queues) queue.RefreshTexts();
        foreach (var category in _categories) category.RefreshTexts();
        RaiseAll();
    }

    /// <summary>A preview-only command that logs its name and changes nothing.</summary>
    private static DesignCommand Log(string name) => new(_ =>
        Pelbezo.Core.Util.Log.Info($"Design preview command: {name}"));

    /// <summary>Copies text to the clipboard. The clipboard may be held by another process; that
    /// failure is logged, not raised.</summary>
    private static void TrySetClipboard(string text)
    {
        // Only COMException is caught; it is logged as a warning.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException exc)
        {
            Pelbezo.Core.Util.Log.Warn("Clipboard busy", exc);
        }
    }

    /* The category tree: the three scope groups with their file kinds, the grabber node and the queues. */
    private List<DesignCategoryNode> BuildCategories()
    {
        Func<DesignDownloadRow, bool> InCategory(string key) => r => r.CategoryKey == key;
        // The count is a delegate over _rows, so it counts the rows that exist whenever it is
        // invoked.
        DesignCategoryNode Node(string key, string titleKey, CategoryIconKind icon, Func<DesignDownloadRow, bool> predicate) =>
            new(key, titleKey, icon, () => _rows.Count(predicate)) { Predicate = predicate };
        /* A scope node and the five category kinds under it. */
        DesignCategoryNode Group(string key, string titleKey, CategoryIconKind icon, Func<DesignDownloadRow, bool> scope)
        {
            var node = Node(key, titleKey, icon, scope);
            foreach (var kind in
                     new (string Leaf, string TitleKey, CategoryIconKind Icon)[]
                     {
                         ("Compressed", "S.Category.Compressed", CategoryIconKind.Compressed),
                         ("Documents", "S.Category.Documents", CategoryIconKind.Documents),
                         ("Music", "S.Category.Music", CategoryIconKind.Music),
                         ("Programs", "S.Category.Programs", CategoryIconKind.Programs),
                         ("Video", "S.Category.Video", CategoryIconKind.Video),
                     })
            {
                // Child keys look like "unfinished/Music", and such a child matches a row only if
                // it is not Complete and its CategoryKey is "Music".
                var inCat = InCategory(kind.Leaf);
                node.ChildNodes.Add(Node(key + "/" + kind.Leaf, kind.TitleKey, kind.Icon,
                    r => scope(r) && inCat(r)));
            }

            return node;
        }

        var all = Group("all", "S.Category.All", CategoryIconKind.All, static _ => true);
        var unfinished = Group("unfinished", "S.Category.Unfinished", CategoryIconKind.Unfinished,
            static r => r.Status != DownloadStatus.Complete);
        var finished = Group("finished", "S.Category.Finished", CategoryIconKind.Finished,
            static r => r.Status == DownloadStatus.Complete);
        /* Only the All group starts expanded. */
        unfinished.IsExpanded = finished.IsExpanded = false;
        // The queues root has no count delegate; its predicate accepts any queued row.
        var queues = new DesignCategoryNode("queues", "S.Category.Queues", CategoryIconKind.QueuesRoot)
        {
            Predicate = r => r.IsQueued
        };
        foreach (var queue in _queues)
        {
            // Each child shows the queue's own name through CustomTitle, counts rows assigned to
            // that queue, and has a key such as "queue/night".
            queues.ChildNodes.Add(
                new DesignCategoryNode("queue/" + queue.Id, "S.Queue.Main", queue.IconKind,
                    () => _rows.Count(r => r.Queue == queue))
                { CustomTitle = queue.Name, Predicate = r => r.Queue == queue });
        }

        // The grabber node's predicate rejects every row, so selecting it shows an empty list.
        var grabber = new DesignCategoryNode("grabber", "S.Category.Grabber", CategoryIconKind.Grabber)
        {
            Predicate = _ => false
        };
        // "all" must stay first, because the constructor selects _categories[0].
        return new List<DesignCategoryNode> { all, unfinished, finished, grabber, queues };
    }

    /// <summary>Open and Open With are available for a selected download that is complete.</summary>
    private bool CanOpen() => _selectedDownload?.Status == DownloadStatus.Complete;
    private bool CanOpenWith() => _selectedDownload?.Status == DownloadStatus.Complete;

    /// <summary>
    /// Non-generic IComparer, the type ListCollectionView.CustomSort takes.
    /// </summary>
    private sealed class RowComparer(string column, bool descending) : IComparer
    {
        public int Compare(object? x, object? y)
        {
            // Items that are not rows compare as equal.
            if (x is not DesignDownloadRow a || y is not DesignDownloadRow b) return 0;
            var s = column switch
            {
                "Size" => a.TotalBytes.CompareTo(b.TotalBytes),
                "Status" => a.Status.CompareTo(b.Status) is 0 ? a.Progress.CompareTo(b.Progress) : a.Status.CompareTo(b.Status),
                "TimeLeft" => (a.EtaSeconds < 0 ? double.MaxValue : a.EtaSeconds)
                    .CompareTo(b.EtaSeconds < 0 ? double.MaxValue : b.EtaSeconds),
                "Rate" => a.Speed.CompareTo(b.Speed),
                "LastTry" => Nullable.Compare(a.LastTry, b.LastTry),
                "Description" => string.Compare(a.Description, b.Description, StringComparison.CurrentCultureIgnoreCase),
                "Queue" => string.Compare(a.QueueName, b.QueueName, StringComparison.CurrentCultureIgnoreCase),
                _ => string.Compare(a.FileName, b.FileName, StringComparison.CurrentCultureIgnoreCase),
            };
            // Negating the result reverses the order for descending sorts.
            return descending ? -s : s;
        }
    }
}
