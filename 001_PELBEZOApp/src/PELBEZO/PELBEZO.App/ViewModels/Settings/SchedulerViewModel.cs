using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The Scheduler page: the list of queues on the left and the files of the selected
/// queue in its order on the right.
///
/// Creating, renaming, deleting, starting and stopping a queue and changing its files
/// go to the download manager as they happen. ApplyAll saves the queues' own edited
/// settings, and the Apply button is enabled while any queue has such edits.
/// </summary>
public sealed class SchedulerViewModel : ViewModelBase, IDisposable
{
    private readonly ISchedulerBackend _backend;
    private readonly ISettingsShell _shell;
    private readonly Func<string, IReadOnlyCollection<string>, string?> _askName;
    private readonly UiContext _ui = new();
    private readonly object _refreshGate = new();

    private QueueEditor? _selected;
    private QueueFileRow? _selectedFile;
    private string? _error;
    private bool _refreshPosted;
    private bool _disposed;

    public ObservableCollection<QueueEditor> Queues { get; } = new();

    /// <summary>The files of the selected queue, in the queue's order.</summary>
    public ObservableCollection<QueueFileRow> Files { get; } = new();

    public SchedulerViewModel(ISchedulerBackend backend, ISettingsShell shell,
        Func<string, IReadOnlyCollection<string>, string?> askQueueName, Func<DateTime>? now = null)
    {
        _backend = backend;
        _shell = shell;
        _askName = askQueueName;
        Now = now ?? (() => DateTime.Now);

        CompletionChoices =
        [
            Choice<CompletionAction>.Localized(CompletionAction.None, "S.Scheduler.Done.Nothing"),
            Choice<CompletionAction>.Localized(CompletionAction.ExitApp, "S.Scheduler.Done.Exit"),
            Choice<CompletionAction>.Localized(CompletionAction.Sleep, "S.Scheduler.Done.Sleep"),
            Choice<CompletionAction>.Localized(CompletionAction.Hibernate, "S.Scheduler.Done.Hibernate"),
            Choice<CompletionAction>.Localized(CompletionAction.Shutdown, "S.Scheduler.Done.Shutdown"),
        ];

        foreach (var def in backend.Queues)
            Queues.Add(new QueueEditor(this, def, SafeIsRunning(def.Id)));
        UpdateFileCounts();
        SelectedQueue = Queues.FirstOrDefault();

        NewQueueCommand = new RelayCommand(NewQueue);
        RenameQueueCommand = new RelayCommand(RenameQueue, () => _selected?.CanRename == true);
        DeleteQueueCommand = new RelayCommand(DeleteQueue, () => _selected?.CanDelete == true);
        StartCommand = new RelayCommand(StartSelected, () => _selected is { IsRunning: false } && HasWorkToStart);
        StopCommand = new RelayCommand(StopSelected, () => _selected is { IsRunning: true });

        MoveUpCommand = new RelayCommand(() => Move(-1),
            () => _selectedFile is not null && Files.IndexOf(_selectedFile) > 0);
        MoveDownCommand = new RelayCommand(() => Move(1),
            () => _selectedFile is not null && Files.IndexOf(_selectedFile) < Files.Count - 1);
        RemoveFileCommand = new RelayCommand(RemoveSelectedFile, () => _selectedFile is not null);

        OkCommand = new RelayCommand(() => { if (ApplyAll()) CloseRequested?.Invoke(true); });
        ApplyCommand = new RelayCommand(() => ApplyAll(), () => IsDirty);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(false));

        _backend.Changed += OnBackendChanged;
        Localization.LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>Injectable so the view-model's tests run on any day.</summary>
    internal Func<DateTime> Now { get; }

    /// <summary>Saturday in a right-to-left layout, Monday otherwise.</summary>
    internal DayOfWeek FirstDayOfWeek => Localization.LocalizationManager.IsRightToLeft
        ? DayOfWeek.Saturday
        : DayOfWeek.Monday;

    public IReadOnlyList<Choice<CompletionAction>> CompletionChoices { get; }

    public QueueEditor? SelectedQueue
    {
        get => _selected;
        set
        {
            if (!Set(ref _selected, value)) return;
            Error = null;
            Files.Clear();
            ReloadFiles();
            RaiseCommands();
        }
    }

    public QueueFileRow? SelectedFile
    {
        get => _selectedFile;
        set { if (Set(ref _selectedFile, value)) RaiseCommands(); }
    }

    /// <summary>Drives the "this queue has no files yet" hint and the arrow columns.</summary>
    public bool HasFiles => Files.Count > 0;

    /// <summary>
    /// A queue has to have something in it to start: a regular queue needs a file that
    /// is not complete yet, a periodic one needs any file at all.
    /// </summary>
    public bool HasWorkToStart => _selected is { } q
        && (q.IsPeriodic
            ? Files.Count > 0
            : Files.Any(f => f.Status != DownloadStatus.Complete));

    /// <summary>Keeps the Start button in step with files added elsewhere.</summary>
    internal void RaiseStartChanged() => (StartCommand as RelayCommand)?.RaiseCanExecuteChanged();

    public bool IsDirty => Queues.Any(q => q.IsDirty);

    public string? Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error is not null;

    public ICommand NewQueueCommand { get; }
    public ICommand RenameQueueCommand { get; }
    public ICommand DeleteQueueCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand RemoveFileCommand { get; }
    public ICommand OkCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>True to close with changes applied, false to discard.</summary>
    public event Action<bool>? CloseRequested;

    public bool SelectQueue(string id)
    {
        var q = Queues.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
        if (q is null) return false;
        SelectedQueue = q;
        return true;
    }

    internal void OnQueueDirtyChanged()
    {
        Raise(nameof(IsDirty));
        ((RelayCommand)ApplyCommand).RaiseCanExecuteChanged();
    }

    // ---------- applying ----------

    /// <summary>
    /// Validates every dirty queue first and takes the user to the first one that fails,
    /// the same as the Options dialog.
    /// </summary>
    public bool ApplyAll()
    {
        foreach (var q in Queues.Where(q => q.IsDirty).ToList())
        {
            var errors = q.Validate();
            if (errors.Count > 0)
            {
                SelectedQueue = q;
                Error = Loc.Format("S.Options.Validation.Summary", q.DisplayName, errors[0]);
                return false;
            }
        }

        foreach (var q in Queues.Where(q => q.IsDirty).ToList())
            if (!Apply(q)) return false;

        Error = null;
        return true;
    }

    private bool Apply(QueueEditor q)
    {
        // A queue deleted elsewhere has nothing left to save into.
        var def = _backend.Queues.FirstOrDefault(d => d.Id == q.Id);
        if (def is null) return true;
        try
        {
            var updated = q.ToDefinition(def);
            _backend.UpdateQueue(updated);
            q.Load(updated);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Keep the edits and stay.
            Log.Warn("Saving queue " + q.Id + " failed", ex);
            Error = Loc.Get("S.Scheduler.SaveFailed");
            return false;
        }
    }

    // ---------- queue management ----------

    private void NewQueue()
    {
        var name = _askName(null, Queues.Select(q => q.DisplayName).ToList());
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var def = _backend.CreateQueue(name.Trim());
            var editor = new QueueEditor(this, def, false);
            Queues.Add(editor);
            SelectedQueue = editor;       // and then let them set a schedule or pick files
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Log.Warn("Creating a queue failed", ex);
            _shell.ShowError(Loc.Get("S.Scheduler.NewQueue"), Loc.Get("S.Scheduler.SaveFailed"));
        }
    }

    private void RenameQueue()
    {
        var q = _selected;
        if (q is null || !q.CanRename) return;
        var name = _askName(q.DisplayName,
            Queues.Where(x => !ReferenceEquals(x, q)).Select(x => x.DisplayName).ToList());
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == q.CustomName) return;

        q.CustomName = name.Trim();
        var def = _backend.Queues.FirstOrDefault(d => d.Id == q.Id);
        if (def is null) return;

        // A rename is saved at once; a queue with other unsaved edits saves only its
        // new name and keeps those edits for Apply.
        var renamed = q.IsDirty ? CloneWithName(def, q.CustomName) : q.ToDefinition(def);
        try { _backend.UpdateQueue(renamed); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Log.Warn("Renaming queue " + q.Id + " failed", ex);
            _shell.ShowError(Loc.Get("S.Scheduler.RenameQueue"), Loc.Get("S.Scheduler.SaveFailed"));
        }
    }

    private static QueueDefinition CloneWithName(QueueDefinition d, string name) => new()
    {
        Id = d.Id, Name = name, BuiltIn = d.BuiltIn, MaxConcurrent = d.MaxConcurrent,
        RetryFailed = d.RetryFailed, OnComplete = d.OnComplete, Running = d.Running,
        RunningSince = d.RunningSince, Schedule = d.Schedule,
    };

    private void DeleteQueue()
    {
        var q = _selected;
        if (q is null || !q.CanDelete) return;
        var msg = q.FileCount > 0
            ? Loc.Format("S.Scheduler.DeleteConfirmFiles", Main.BidiText.Embed(q.DisplayName), q.FileCount)
            : Loc.Format("S.Scheduler.DeleteConfirm", Main.BidiText.Embed(q.DisplayName));
        if (!_shell.Confirm(Loc.Get("S.Scheduler.DeleteQueue"), msg, Loc.Get("S.Common.Delete"), true))
            return;
        try { _backend.DeleteQueue(q.Id); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Log.Warn("Deleting queue " + q.Id + " failed", ex);
            _shell.ShowError(Loc.Get("S.Scheduler.DeleteQueue"), Loc.Get("S.Scheduler.SaveFailed"));
            return;
        }
        var i = Queues.IndexOf(q);
        Queues.Remove(q);
        SelectedQueue = Queues.Count == 0 ? null : Queues[Math.Clamp(i - 1, 0, Queues.Count - 1)];
        OnQueueDirtyChanged();
    }

    private void StartSelected()
    {
        var q = _selected;
        if (q is null) return;
        // Starting a queue whose edits have not been saved yet would run it on its
        // old settings.
        if (q.IsDirty)
        {
            var errors = q.Validate();
            if (errors.Count > 0)
            {
                Error = Loc.Format("S.Options.Validation.Summary", q.DisplayName, errors[0]);
                return;
            }
            if (!Apply(q)) return;
        }
        try
        {
            _backend.StartQueue(q.Id);
            q.IsRunning = SafeIsRunning(q.Id);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Log.Warn("Starting queue " + q.Id + " failed", ex);
            Error = Loc.Get("S.Scheduler.StartFailed");
        }
        RaiseCommands();
    }

    private void StopSelected()
    {
        var q = _selected;
        if (q is null) return;
        _backend.StopQueue(q.Id);
        q.IsRunning = SafeIsRunning(q.Id);
        RaiseCommands();
    }

    // ---------- file order ----------

    private void Move(int delta)
    {
        var f = _selectedFile;
        if (f is null) return;
        var from = Files.IndexOf(f);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= Files.Count) return;
        _backend.Reorder(f.Id, to);
        ReloadFiles(keepSelected: f.Id);   // the backend is the single source of truth
    }

    private void RemoveSelectedFile()
    {
        var f = _selectedFile;
        if (f is null) return;
        var i = Files.IndexOf(f);
        _backend.RemoveFromQueue(f.Id);
        ReloadFiles();
        SelectedFile = Files.Count == 0 ? null : Files[Math.Clamp(i, 0, Files.Count - 1)];
        UpdateFileCounts();
    }

    private void ReloadFiles(Guid? keepSelected = null)
    {
        var keep = keepSelected ?? _selectedFile?.Id;
        var items = _selected is { } q ? _backend.ItemsInQueue(q.Id) : [];
        if (_selected is { } sel) sel.FileCount = items.Count;

        // Sync in place rather than clearing, so the selection holds across a Move.
        var ids = new HashSet<Guid>(items.Select(i => i.Id));
        for (var i = Files.Count - 1; i >= 0; i--)
            if (!ids.Contains(Files[i].Id)) Files.RemoveAt(i);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (i < Files.Count && Files[i].Id == item.Id) Files[i].Update(item, i + 1);
            else
            {
                var existing = IndexOfFile(item.Id, i + 1);
                if (existing >= 0) { Files.Move(existing, i); Files[i].Update(item, i + 1); }
                else Files.Insert(i, new QueueFileRow(item, i + 1));
            }
        }
        while (Files.Count > items.Count) Files.RemoveAt(Files.Count - 1);

        var selected = keep is { } k ? Files.FirstOrDefault(f => f.Id == k) : null;
        if (!ReferenceEquals(selected, _selectedFile)) _selectedFile = selected;
        Raise(nameof(SelectedFile), nameof(HasFiles));
        RaiseCommands();
    }

    private int IndexOfFile(Guid id, int from)
    {
        for (var i = from; i < Files.Count; i++)
            if (Files[i].Id == id) return i;
        return -1;
    }

    private void UpdateFileCounts()
    {
        foreach (var q in Queues)
        {
            try { q.FileCount = _backend.ItemsInQueue(q.Id).Count; }
            catch (Exception ex) { Log.Debug("Counting the files of queue " + q.Id + " failed: " + ex.Message); }
        }
    }

    private bool SafeIsRunning(string id)
    {
        try { return _backend.IsRunning(id); }
        catch (Exception ex) { Log.Debug("Reading queue " + id + " state failed: " + ex.Message); return false; }
    }

    // ---------- backend state ----------

    /// <summary>
    /// The backend may report a change from another thread, so hop to the UI thread
    /// before touching anything else (<see cref="UiContext"/>).
    /// </summary>
    private void OnBackendChanged()
    {
        if (_disposed) return;
        if (_ui.IsCurrent) { RefreshFromBackend(); return; }

        lock (_refreshGate)
        {
            if (_refreshPosted) return;
            _refreshPosted = true;
        }
        _ui.Run(RefreshFromBackend);
    }

    private void RefreshFromBackend()
    {
        lock (_refreshGate) _refreshPosted = false;
        if (_disposed) return;

        foreach (var q in Queues) q.IsRunning = SafeIsRunning(q.Id);
        UpdateFileCounts();
        ReloadFiles();
        RaiseCommands();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Each keeps its identity and refreshes its own localized text.
        foreach (var q in Queues) q.Refresh();
        foreach (var c in CompletionChoices) c.Refresh();
        foreach (var f in Files) f.Refresh();
    }

    private void RaiseCommands()
    {
        foreach (var c in new ICommand[] { RenameQueueCommand, DeleteQueueCommand, StartCommand, StopCommand,
                                           MoveUpCommand, MoveDownCommand, RemoveFileCommand })
            (c as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _backend.Changed -= OnBackendChanged;
        Localization.LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    // ---------- time helpers ----------

    /// <summary>
    /// Hours and minutes, zero padded and with latin digits whatever the culture,
    /// so "05:00" is written back as "05:00".
    /// </summary>
    public static string FormatTime(TimeSpan t)
    {
        // A negative or out-of-range TimeSpan is not what a schedule stores, so fold it
        // back into the day instead of printing "-4:-35".
        var d = new TimeSpan(((t.Ticks % TimeSpan.TicksPerDay) + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
        return d.Hours.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":"
             + d.Minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts "5:30", "05:30", "0530", the far ends of the range, and the same
    /// digits written in Eastern Arabic or Persian. Rejects anything outside
    /// 00:00 - 23:59.
    /// </summary>
    public static bool TryParseTime(string? text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = NormalizeDigits(text.Trim()).Replace('.', ':').Replace('٫', ':').Replace('：', ':');

        int hours, minutes;
        if (t.Contains(':'))
        {
            var parts = t.Split(':');
            if (parts.Length is < 2 or > 3
                || !int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out hours)
                || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out minutes)
                || parts[1].Length != 2)
                return false;
        }
        else
        {
            // "5" reads as five o'clock, "530" as 05:30, "2359" as the top of the range.
            if (!int.TryParse(t, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) || t.Length > 4)
                return false;
            if (t.Length <= 2) { hours = n; minutes = 0; }
            else { hours = n / 100; minutes = n % 100; }
        }
        if (hours is < 0 or > 23 || minutes is < 0 or > 59) return false;
        time = new TimeSpan(hours, minutes, 0);
        return true;
    }

    /// <summary>
    /// Arabic-Indic (U+0660 - U+0669) and Persian (U+06F0 - U+06F9) digits as their
    /// Western equivalents. Latin digits and anything else are left alone.
    /// </summary>
    internal static string NormalizeDigits(string text)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c is >= '٠' and <= '٩') chars[i] = (char)('0' + (c - '٠'));
            else if (c is >= '۰' and <= '۹') chars[i] = (char)('0' + (c - '۰'));
        }
        return new string(chars);
    }

    /// <summary>
    /// The next occurrence of a time of day on one of the given days, worked out by
    /// <see cref="QueueSchedule"/> in the local time zone, so the dialog's preview and
    /// the scheduler agree.
    /// </summary>
    public static DateTime NextOccurrence(TimeSpan timeOfDay, DateTime after,
        IReadOnlyCollection<DayOfWeek> days)
        => QueueSchedule.NextOccurrence(timeOfDay,
            new DateTimeOffset(DateTime.SpecifyKind(after, DateTimeKind.Unspecified),
                TimeZoneInfo.Local.GetUtcOffset(after)),
            TimeZoneInfo.Local, days).LocalDateTime;
}
