using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Settings;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// The main window's view model over the real services: one row per download kept in step with the download
/// manager's events, the category tree and the queues, the totals and the status bar, and every command of the
/// menus, the toolbar, the tray and the drop target. Dialogs and the shell go through <see cref="IShellInteractions"/>.
/// </summary>
/// <remarks>
/// WPF objects (the collection view, the command requery) are only touched from members the window uses, each kept
/// in a method of its own, so the lists, the rows and the commands also run where WPF is missing (the tests).
/// </remarks>
public sealed partial class MainViewModel : Observable, IMainViewModel, IRowContext, IDisposable
{
    /// <summary>How often the live columns, the speed graphs and the totals are refreshed.</summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    /// <summary>The free space is read every this many ticks; it hardly moves and a network drive can be slow.</summary>
    private const int FreeSpaceEveryTicks = 15;

    private readonly MainServices _services;
    private readonly IShellInteractions _shell;
    private readonly UiContext _ui = new();
    private readonly ObservableCollection<DownloadRowViewModel> _rows = new();
    private readonly Dictionary<Guid, DownloadRowViewModel> _byId = new();
    private readonly ObservableCollection<QueueItemViewModel> _queues = new();
    private readonly List<CategoryNodeViewModel> _categories = new();
    private readonly HashSet<Guid> _pending = new();
    private readonly ITimer? _timer;

    // The ICollectionView, typed object so no WPF type is named outside the members that make and refresh it.
    private object? _view;
    private CategoryNodeViewModel _selectedCategory = null!;
    private IReadOnlyList<DownloadRowViewModel> _selection = [];
    private DownloadRowViewModel? _selectedDownload;
    private string _searchText = "";
    private string _sortColumn = "";
    private bool _sortDescending;
    private bool _flushPosted;
    private bool _viewVisible = true;
    private bool _dropTargetVisible;
    private bool _disposed;
    private int _ticks;
    private int _activeCount;
    private double _totalSpeed;
    private string _freeSpaceText = "";
    private int _freeSpaceReading;

    public MainViewModel(MainServices services, IShellInteractions shell)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(shell);
        _services = services;
        _shell = shell;

        var window = services.Settings.Current.Window;
        if (window.SortColumn is { Length: > 0 } column && DownloadRowComparer.Columns.Contains(column))
        {
            _sortColumn = column;
            _sortDescending = window.SortDescending;
        }

        RebuildQueues();
        BuildCategories();
        _selectedCategory = _categories[0];
        _selectedCategory.IsSelected = true;

        CreateCommands();

        // Listening first: a download added meanwhile comes twice at most, never not at all (OnItemAdded skips it).
        services.Downloads.ItemAdded += OnItemAdded;
        services.Downloads.ItemRemoved += OnItemRemoved;
        services.Downloads.ItemChanged += OnItemChanged;
        var order = 0;
        foreach (var item in services.Downloads.Items)
            if (!_byId.ContainsKey(item.Id)) AddRow(item, order++);
        UpdateCounts();
        UpdateTotals();

        services.Queues.QueueStarted += OnQueueStateChanged;
        services.Queues.QueueStopped += OnQueueStateChanged;
        services.Queues.QueueCompleted += OnQueueCompleted;
        services.Settings.Changed += OnSettingsChanged;
        services.License.Changed += OnLicenseChanged;
        services.State.Changed += OnAppStateChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;

        // Only a window has a UI thread to tick on; fixtures and tests call Tick themselves.
        if (SynchronizationContext.Current is not null)
            _timer = TimeProvider.System.CreateTimer(_ => _ui.Run(Tick), null, TickInterval, TickInterval);
    }

    // ------------------------------------------------------------------ lists

    /// <summary>Every row, in the order the downloads were listed.</summary>
    public ObservableCollection<DownloadRowViewModel> Rows => _rows;

    /// <summary>The rows as the list shows them: the selected category and the search filter them, the sort column
    /// orders them. Made on first use, by the window.</summary>
    public ICollectionView Downloads => (ICollectionView)(_view ??= CreateView());

    public IReadOnlyList<ICategoryNode> Categories => _categories;

    public IReadOnlyList<IQueueItem> Queues => _queues;

    public ICategoryNode? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (value is not CategoryNodeViewModel node || ReferenceEquals(node, _selectedCategory)) return;
            _selectedCategory.IsSelected = false;
            _selectedCategory = node;
            node.IsSelected = true;
            Raise();
            RefreshView();
            RaiseListState();
        }
    }

    public IDownloadRow? SelectedDownload => _selectedDownload;

    /// <summary>Takes the rows selected in the list, the first one first; the window's SelectionChanged hands them over.</summary>
    public void SetSelection(IReadOnlyList<IDownloadRow> rows)
    {
        _selection = rows.OfType<DownloadRowViewModel>().ToArray();
        var first = _selection.FirstOrDefault();
        if (!ReferenceEquals(first, _selectedDownload))
        {
            _selectedDownload = first;
            first?.RefreshDetails();
            Raise(nameof(SelectedDownload));
        }
        InvalidateCommands();
    }

    /// <summary>Shows a queue's downloads: the tree selects the queue's node (a toast's "Show queue").</summary>
    public void SelectQueue(string queueId)
    {
        var queues = _categories.FirstOrDefault(c => c.Scope == CategoryScope.Queues);
        var node = queues?.ChildNodes.FirstOrDefault(c => c.QueueId == queueId);
        if (node is null) return;
        queues!.IsExpanded = true;
        SelectedCategory = node;
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetText(ref _searchText, value ?? "")) return;
            RefreshView();
            RaiseListState();
            InvalidateCommands();
        }
    }

    public bool IsListEmpty => !_rows.Any(IsShown);

    public bool HasAnyDownloads => _rows.Count > 0;

    public string SortColumn => _sortColumn;

    public bool SortDescending => _sortDescending;

    // ------------------------------------------------------------------ totals and status bar

    /// <summary>Downloads running now.</summary>
    public int ActiveCount => _activeCount;

    /// <summary>Bytes per second of every running download together.</summary>
    public double TotalSpeed => _totalSpeed;

    public string TotalSpeedText => _totalSpeed > 0 ? Loc.Speed(_totalSpeed) : Loc.Get("S.StatusBar.Idle");

    public SpeedHistory TotalSpeedHistory { get; } = new(60);

    public string ActiveText => Loc.Format("S.StatusBar.Active", _activeCount);

    public string QueuedText => Loc.Format("S.StatusBar.Queued", _rows.Count(r => r.Status == DownloadStatus.Queued));

    public bool IsAnyQueueRunning => _queues.Any(q => q.IsRunning);

    public string QueueStateText => _queues.FirstOrDefault(q => q.IsRunning) is { } running
        ? Loc.Format("S.StatusBar.QueueRunning", running.Name)
        : Loc.Get("S.StatusBar.QueuesStopped");

    public string FreeSpaceText => _freeSpaceText;

    public bool IsSpeedLimiterOn
    {
        get => _services.Settings.Current.Connection.SpeedLimiterEnabled;
        set
        {
            var connection = _services.Settings.Current.Connection;
            if (connection.SpeedLimiterEnabled == value) return;
            connection.SpeedLimiterEnabled = value;
            SaveSettings();
            Raise();
            Raise(nameof(SpeedLimiterText));
        }
    }

    public string SpeedLimiterText => IsSpeedLimiterOn
        ? Loc.Format("S.StatusBar.LimiterOn", Loc.Speed(_services.Settings.Current.Connection.GlobalSpeedLimit))
        : Loc.Get("S.StatusBar.LimiterOff");

    /// <summary>Whether links copied to the clipboard are offered for download (the clipboard monitor follows the
    /// setting).</summary>
    public bool IsClipboardMonitorOn
    {
        get => _services.Settings.Current.General.MonitorClipboard;
        set
        {
            var general = _services.Settings.Current.General;
            if (general.MonitorClipboard == value) return;
            general.MonitorClipboard = value;
            SaveSettings();
            Raise();
        }
    }

    public ExtensionConnectionState ExtensionState => _services.State.ExtensionState;

    public string ExtensionStateText => Loc.Get(ExtensionState switch
    {
        ExtensionConnectionState.Connected => "S.StatusBar.ExtensionConnected",
        ExtensionConnectionState.Disconnected => "S.StatusBar.ExtensionDisconnected",
        _ => "S.StatusBar.ExtensionNotInstalled",
    });

    public string LicenseText => _services.License.Current switch
    {
        { State: LicenseState.Trial } trial => Loc.Format("S.License.TrialBadge", trial.TrialDaysLeft),
        { State: LicenseState.Expired } => Loc.Get("S.License.TrialExpired"),
        { LicensedTo: { Length: > 0 } name } => Loc.Format("S.License.LicensedTo", name),
        _ => "",
    };

    // ------------------------------------------------------------------ panes

    public bool IsToolbarVisible
    {
        get => _services.Settings.Current.Window.ShowToolbar;
        set => SetPane(value, static (w, v) => w.ShowToolbar = v, _services.Settings.Current.Window.ShowToolbar);
    }

    public bool IsCategoriesVisible
    {
        get => _services.Settings.Current.Window.ShowCategories;
        set => SetPane(value, static (w, v) => w.ShowCategories = v, _services.Settings.Current.Window.ShowCategories);
    }

    public bool IsDetailsVisible
    {
        get => _services.Settings.Current.Window.ShowDetails;
        set => SetPane(value, static (w, v) => w.ShowDetails = v, _services.Settings.Current.Window.ShowDetails);
    }

    public bool IsStatusBarVisible
    {
        get => _services.Settings.Current.Window.ShowStatusBar;
        set => SetPane(value, static (w, v) => w.ShowStatusBar = v, _services.Settings.Current.Window.ShowStatusBar);
    }

    public bool IsDropTargetVisible => _dropTargetVisible;

    /// <summary>The drop target's controller reports whether its window is up.</summary>
    internal void SetDropTargetVisible(bool visible) => Set(ref _dropTargetVisible, visible, nameof(IsDropTargetVisible));

    public string ThemeSetting => _services.Settings.Current.General.Theme;

    public string LanguageSetting => LocalizationManager.Setting;

    /// <summary>Whether the window is on screen; while it is not, only the tray's totals are kept up.</summary>
    public bool IsViewVisible
    {
        get => _viewVisible;
        set
        {
            if (!Set(ref _viewVisible, value) || !value) return;
            foreach (var row in _rows) row.RefreshLive();
            _selectedDownload?.RefreshDetails();
        }
    }

    public TaskbarItemProgressState TaskbarProgressState
    {
        get
        {
            if (_rows.Any(r => r.Status == DownloadStatus.Downloading)) return TaskbarItemProgressState.Normal;
            if (_rows.Any(r => r.IsActive)) return TaskbarItemProgressState.Indeterminate;
            return _rows.Any(r => r.Status == DownloadStatus.Error) ? TaskbarItemProgressState.Error : TaskbarItemProgressState.None;
        }
    }

    public double TaskbarProgressValue
    {
        get
        {
            var active = _rows.Where(r => r.Status == DownloadStatus.Downloading && r.SizeBytes > 0).ToArray();
            var total = active.Sum(r => (double)r.SizeBytes);
            return total > 0 ? active.Sum(r => r.SizeBytes * r.Progress) / total : 0;
        }
    }

    // ------------------------------------------------------------------ the clock

    /// <summary>One refresh: live columns, speed samples, the selected download's details and the totals. The timer
    /// calls it every second on the UI thread.</summary>
    public void Tick()
    {
        if (_disposed) return;
        _ticks++;
        var resort = false;
        foreach (var row in _rows)
        {
            // The others change only when the download manager says so (OnItemChanged).
            if (!row.IsActive) continue;
            row.SampleSpeed();
            if (_viewVisible && row.RefreshLive()) resort = true;
        }
        if (_viewVisible) _selectedDownload?.RefreshDetails();
        UpdateTotals();
        TotalSpeedHistory.Add(_totalSpeed);
        if (resort && _sortColumn.Length > 0 && new DownloadRowComparer(_sortColumn, _sortDescending).IsLive) RefreshView();
        if (_ticks % FreeSpaceEveryTicks == 1) RefreshFreeSpace();
    }

    /// <summary>Reads the downloads folder's free space now, on this thread.</summary>
    public void RefreshFreeSpaceNow() => ShowFreeSpace(_shell.GetFreeSpace(_services.Settings.Current.Save.DefaultFolder));

    private void RefreshFreeSpace()
    {
        if (Interlocked.Exchange(ref _freeSpaceReading, 1) == 1) return;
        var folder = _services.Settings.Current.Save.DefaultFolder;
        // GetFreeSpace answers null for a drive it cannot read, and logs why.
        _ = Task.Run(() =>
        {
            DriveSpace? space;
            try { space = _shell.GetFreeSpace(folder); }
            finally { Volatile.Write(ref _freeSpaceReading, 0); }
            _ui.Run(() => ShowFreeSpace(space));
        });
    }

    private void ShowFreeSpace(DriveSpace? space) =>
        SetText(ref _freeSpaceText, space is { } s ? Loc.Format("S.StatusBar.FreeSpace", Loc.Bytes(s.FreeBytes), s.Label) : "",
            nameof(FreeSpaceText));

    // ------------------------------------------------------------------ the download manager's events

    private void OnItemAdded(DownloadItem item) => _ui.Run(() =>
    {
        if (_disposed || _byId.ContainsKey(item.Id)) return;
        AddRow(item, _rows.Count == 0 ? 0 : _rows.Max(r => r.Order) + 1);
        OnRowsChanged();
    });

    private void OnItemRemoved(DownloadItem item) => _ui.Run(() =>
    {
        if (_disposed || !_byId.Remove(item.Id, out var row)) return;
        _rows.Remove(row);
        if (_selection.Contains(row)) SetSelection(_selection.Where(r => !ReferenceEquals(r, row)).ToArray());
        OnRowsChanged();
    });

    // A running download reports every few hundred kilobytes: changes are gathered and shown once per turn of the
    // UI thread.
    private void OnItemChanged(DownloadItem item)
    {
        lock (_pending)
        {
            _pending.Add(item.Id);
            if (_flushPosted) return;
            _flushPosted = true;
        }
        _ui.Run(FlushChanges);
    }

    private void FlushChanges()
    {
        Guid[] ids;
        lock (_pending)
        {
            ids = _pending.ToArray();
            _pending.Clear();
            _flushPosted = false;
        }
        if (_disposed) return;
        var statusChanged = false;
        foreach (var id in ids)
        {
            if (!_byId.TryGetValue(id, out var row)) continue;
            var before = (row.Status, row.QueueId, row.CategoryKey);
            row.RefreshAll();
            if (ReferenceEquals(row, _selectedDownload)) row.RefreshDetails();
            statusChanged |= before != (row.Status, row.QueueId, row.CategoryKey);
        }
        if (statusChanged) OnRowsChanged();
    }

    private void AddRow(DownloadItem item, int order)
    {
        var row = new DownloadRowViewModel(item, this, order);
        _byId[item.Id] = row;
        _rows.Add(row);
    }

    /// <summary>After rows came, went or changed state: the counts, the filters, the status bar and the commands.</summary>
    private void OnRowsChanged()
    {
        UpdateCounts();
        UpdateTotals();
        RefreshView();
        Raise(nameof(QueuedText));
        Raise(nameof(TaskbarProgressState));
        RaiseListState();
        InvalidateCommands();
    }

    /// <summary>The totals come from the download manager, not the rows: the tray shows them while the window is
    /// hidden and its rows are not refreshed.</summary>
    private void UpdateTotals()
    {
        var active = _services.Downloads.ActiveCount;
        var speed = Math.Max(0, _services.Downloads.TotalSpeed);
        if (Set(ref _activeCount, active, nameof(ActiveCount))) Raise(nameof(ActiveText));
        if (Math.Abs(speed - _totalSpeed) > 0.5 || (speed == 0 && _totalSpeed != 0))
        {
            _totalSpeed = speed;
            Raise(nameof(TotalSpeed));
            Raise(nameof(TotalSpeedText));
            Raise(nameof(TaskbarProgressValue));
        }
    }

    private void RaiseListState()
    {
        Raise(nameof(IsListEmpty));
        Raise(nameof(HasAnyDownloads));
    }

    // ------------------------------------------------------------------ queues and the category tree

    private void OnQueueStateChanged(QueueDefinition queue) => _ui.Run(() =>
    {
        if (_disposed) return;
        if (_queues.FirstOrDefault(q => q.Id == queue.Id) is { } item)
            item.SetRunning(_services.Queues.IsRunning(queue.Id));
        foreach (var row in _rows) row.RefreshSpeedCard();
        Raise(nameof(IsAnyQueueRunning));
        Raise(nameof(QueueStateText));
        InvalidateCommands();
    });

    private void OnQueueCompleted(QueueDefinition queue, CompletionAction action) => OnQueueStateChanged(queue);

    private void RebuildQueues()
    {
        var definitions = _services.Queues.Queues;
        for (var i = _queues.Count - 1; i >= 0; i--)
            if (!definitions.Any(d => d.Id == _queues[i].Id)) _queues.RemoveAt(i);
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            var running = _services.Queues.IsRunning(definition.Id);
            if (_queues.FirstOrDefault(q => q.Id == definition.Id) is { } existing)
            {
                existing.Update(definition, running);
                _queues.Move(_queues.IndexOf(existing), i);
            }
            else _queues.Insert(i, new QueueItemViewModel(definition, running));
        }
    }

    /// <summary>All downloads, unfinished and finished, each with the storage categories under it; the grabber; the
    /// queues with one node each.</summary>
    private void BuildCategories()
    {
        var all = new CategoryNodeViewModel("all", CategoryScope.All, CategoryIconKind.All, "S.Category.All") { IsExpanded = true };
        _categories.Add(all);
        _categories.Add(new CategoryNodeViewModel("unfinished", CategoryScope.Unfinished, CategoryIconKind.Unfinished, "S.Category.Unfinished"));
        _categories.Add(new CategoryNodeViewModel("finished", CategoryScope.Finished, CategoryIconKind.Finished, "S.Category.Finished"));
        _categories.Add(new CategoryNodeViewModel("grabber", CategoryScope.Grabber, CategoryIconKind.Grabber, "S.Category.Grabber"));
        _categories.Add(new CategoryNodeViewModel("queues", CategoryScope.Queues, CategoryIconKind.QueuesRoot, "S.Category.Queues"));
        SyncTree();
    }

    /// <summary>Gives the three state nodes one child per storage category and the queues node one per queue, as
    /// the settings now have them. Children that are still right stay, so the tree keeps its selection.</summary>
    private void SyncTree()
    {
        var categories = _services.Settings.Current.Categories;
        foreach (var group in _categories.Where(c => c.Scope is CategoryScope.All or CategoryScope.Unfinished or CategoryScope.Finished))
            SyncChildren(group, categories.Select(c => (group.Key + "/" + c.Key, c.BuiltIn || string.IsNullOrWhiteSpace(c.Name) ? null : c.Name)).ToList(),
                i => new CategoryNodeViewModel(group.Key + "/" + categories[i].Key, group.Scope, IconOf(categories[i]),
                    categories[i].BuiltIn ? "S.Category." + categories[i].Key : null,
                    categories[i].BuiltIn || string.IsNullOrWhiteSpace(categories[i].Name) ? null : categories[i].Name, categories[i].Key));
        var queues = _categories.First(c => c.Scope == CategoryScope.Queues);
        SyncChildren(queues, _queues.Select(q => ("queue/" + q.Id, (string?)q.Name)).ToList(),
            i => new CategoryNodeViewModel("queue/" + _queues[i].Id, CategoryScope.Queue, _queues[i].IconKind, null, _queues[i].Name,
                queueId: _queues[i].Id));
    }

    private void SyncChildren(CategoryNodeViewModel parent, List<(string Key, string? Title)> wanted, Func<int, CategoryNodeViewModel> create)
    {
        if (parent.ChildNodes.Select(n => n.Key).SequenceEqual(wanted.Select(w => w.Key)))
        {
            for (var i = 0; i < wanted.Count; i++) parent.ChildNodes[i].SetCustomTitle(wanted[i].Title);
            return;
        }
        var selected = parent.ChildNodes.Contains(_selectedCategory) ? _selectedCategory.Key : null;
        parent.ChildNodes.Clear();
        for (var i = 0; i < wanted.Count; i++) parent.ChildNodes.Add(create(i));
        if (selected is null || _selectedCategory is null) return;
        _selectedCategory = parent.ChildNodes.FirstOrDefault(n => n.Key == selected) ?? parent;
        _selectedCategory.IsSelected = true;
        Raise(nameof(SelectedCategory));
        RefreshView();
    }

    private static CategoryIconKind IconOf(Category category) =>
        category.BuiltIn && Enum.TryParse<CategoryIconKind>(category.Key, out var kind) ? kind : CategoryIconKind.Custom;

    private void UpdateCounts()
    {
        foreach (var node in _categories.SelectMany(c => c.SelfAndDescendants()))
            node.SetCount(node.Scope == CategoryScope.Grabber ? 0 : _rows.Count(node.Matches));
    }

    /// <summary>Whether the list shows the row: the selected category holds it and it matches the search.</summary>
    private bool IsShown(DownloadRowViewModel row)
    {
        if (!_selectedCategory.Matches(row)) return false;
        var search = _searchText.Trim();
        return search.Length == 0
               || row.FileName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
               || row.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)
               || row.Url.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------ the row context

    string IRowContext.QueueName(string? queueId) =>
        queueId is null ? null! : _queues.FirstOrDefault(q => q.Id == queueId)?.Name!;

    int IRowContext.DefaultConnections => _services.Settings.Current.Connection.DefaultConnections;

    DateTime IRowContext.UtcNow => DateTime.UtcNow;

    (int Position, int Of)? IRowContext.QueuePosition(DownloadRowViewModel row)
    {
        if (row.QueueId is not { } queueId || !_services.Queues.IsRunning(queueId)) return null;
        var waiting = _rows.Where(r => r.QueueId == queueId && r.Status == DownloadStatus.Queued)
            .OrderBy(r => r.Item.QueueOrder).ToList();
        var index = waiting.IndexOf(row);
        return index < 0 ? null : (index + 1, waiting.Count);
    }

    // ------------------------------------------------------------------ settings, licence, extension, language

    private void OnSettingsChanged(AppSettings settings) => _ui.Run(() =>
    {
        if (_disposed) return;
        RebuildQueues();
        SyncTree();
        foreach (var row in _rows) row.RefreshQueue();
        UpdateCounts();
        Raise(nameof(IsSpeedLimiterOn));
        Raise(nameof(SpeedLimiterText));
        Raise(nameof(IsClipboardMonitorOn));
        Raise(nameof(ThemeSetting));
        Raise(nameof(IsAnyQueueRunning));
        Raise(nameof(QueueStateText));
    });

    private void OnLicenseChanged(LicenseInfo info) => _ui.Run(() => Raise(nameof(LicenseText)));

    private void OnAppStateChanged() => _ui.Run(() =>
    {
        Raise(nameof(ExtensionState));
        Raise(nameof(ExtensionStateText));
    });

    private void OnLanguageChanged(object? sender, EventArgs e) => _ui.Run(() =>
    {
        foreach (var queue in _queues) queue.RefreshTexts();
        foreach (var row in _rows) row.RefreshTexts();
        foreach (var node in _categories) node.RefreshTexts();
        SyncTree();
        RefreshFreeSpace();
        RaiseAll();
    });

    private void SetPane(bool value, Action<WindowSettings, bool> set, bool current, [CallerMemberName] string? name = null)
    {
        if (value == current) return;
        set(_services.Settings.Current.Window, value);
        SaveSettings();
        Raise(name);
    }

    /// <summary>Writes the settings as they stand: the window's layout, the panes and the sort order.</summary>
    public void RequestSave()
    {
        var window = _services.Settings.Current.Window;
        window.SortColumn = _sortColumn.Length > 0 ? _sortColumn : null;
        window.SortDescending = _sortDescending;
        SaveSettings();
    }

    private void SaveSettings()
    {
        try { _services.Settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Saving the settings failed", ex);
        }
    }

    // ------------------------------------------------------------------ WPF, used by the window only

    private void RefreshView()
    {
        if (_view is not null) RefreshViewCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshViewCore() => ((ICollectionView)_view!).Refresh();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private object CreateView()
    {
        var view = new ListCollectionView(_rows) { Filter = o => o is DownloadRowViewModel row && IsShown(row) };
        if (_sortColumn.Length > 0) view.CustomSort = new DownloadRowComparer(_sortColumn, _sortDescending);
        return view;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplySort()
    {
        if (_view is ListCollectionView view)
            view.CustomSort = new DownloadRowComparer(_sortColumn, _sortDescending);
    }

    /// <summary>Asks WPF to look at the commands' CanExecute again; where there is no UI (fixtures without a
    /// window, the tests) there is nothing to ask.</summary>
    private void InvalidateCommands()
    {
        if (_view is not null) RequeryCommands();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RequeryCommands() => CommandManager.InvalidateRequerySuggested();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Dispose();
        _services.Downloads.ItemAdded -= OnItemAdded;
        _services.Downloads.ItemRemoved -= OnItemRemoved;
        _services.Downloads.ItemChanged -= OnItemChanged;
        _services.Queues.QueueStarted -= OnQueueStateChanged;
        _services.Queues.QueueStopped -= OnQueueStateChanged;
        _services.Queues.QueueCompleted -= OnQueueCompleted;
        _services.Settings.Changed -= OnSettingsChanged;
        _services.License.Changed -= OnLicenseChanged;
        _services.State.Changed -= OnAppStateChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }
}
