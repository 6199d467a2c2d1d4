/*
 * Edits one queue definition for the scheduler settings. Load copies a QueueDefinition into the
 * fields with _loading set, so the Edit helper and OnDaysChanged do not mark anything dirty. After
 * that, each change that goes through Edit sets IsDirty, and each flip of IsDirty is reported to
 * the owning SchedulerViewModel. Changes to the start time, recurrence or days raise NextStart,
 * StatusText and SelectedDays together through RaiseSchedule. Validate lists problems with the
 * time text and the days, and ToDefinition builds a new definition from the fields, taking the
 * running state, the built-in name and the unused times from the current one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>One queue's page: its name, schedule, limits and completion
/// action. A built-in queue keeps its name and cannot be renamed or deleted.
/// `IsDirty` means a change has not been saved yet.</summary>
public sealed class QueueEditor : ViewModelBase
{
    private readonly SchedulerViewModel _owner;
    /// <summary>
    /// This flag is true only while Load runs.
    /// </summary>
    private bool _loading;

    internal QueueEditor(SchedulerViewModel owner, QueueDefinition def, bool running)
    {
        _owner = owner;
        Id = def.Id;
        IsBuiltIn = def.BuiltIn;
        var first = owner.FirstDayOfWeek;
        // The days start from the owner's first day of the week. With Monday (1), i = 0..5 gives
        // Monday..Saturday, and i = 6 gives (1 + 6) % 7 = 0, so Sunday comes last.
        Days = Enumerable.Range(0, 7).Select(i => new DayToggle((DayOfWeek)(((int)first + i) % 7), this)).ToList();
        _isRunning = running;
        // Load must run after Days exists, because it ticks the day toggles.
        Load(def);
    }

    public string Id { get; }
    public bool IsBuiltIn { get; }
    public bool CanRename => !IsBuiltIn;
    public bool CanDelete => !IsBuiltIn;

    /// <summary>
    /// The built-in ids "main" and "sync" get fixed localized names. Any other queue shows its
    /// custom name, or a generic "new" label when that name is blank.
    /// </summary>
    public string DisplayName => Id switch
    {
        "main" => Loc.Get("S.Queue.Main"),
        "sync" => Loc.Get("S.Queue.Sync"),
        _ => string.IsNullOrWhiteSpace(_customName) ? Loc.Get("S.Queue.New") : _customName!
    };

    private string? _customName;
    public string? CustomName
    {
        get => _customName;
        set { if (Set(ref _customName, value)) Raise(nameof(DisplayName)); }
    }

    public override string ToString() => DisplayName;

    public CategoryIconKind IconKind => Id switch
    {
        "main" => CategoryIconKind.MainQueue,
        "sync" => CategoryIconKind.SyncQueue,
        _ => CategoryIconKind.CustomQueue
    };

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        internal set { if (Set(ref _isRunning, value)) Raise(nameof(StatusText)); }
    }

    private int _fileCount;
    public int FileCount
    {
        get => _fileCount;
        internal set { if (Set(ref _fileCount, value)) Raise(nameof(FileCountText)); }
    }
    /// Empty for an empty queue, which the card then omits rather than shows as zero.
    public string FileCountText => _fileCount > 0 ? _fileCount.ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Running takes precedence, then the next scheduled start, and otherwise the queue is shown as
    /// manual.
    /// </summary>
    public string StatusText => IsRunning ? Loc.Get(IsPeriodic ? "S.Scheduler.RunningPeriodic" : "S.Scheduler.Running")
        : NextStart is { } next ? Loc.Format("S.Scheduler.NextRun", Loc.DateTime(next))
        : Loc.Get("S.Scheduler.Manual");

    /// When this queue would start next, from its own schedule alone. `null`
    /// when it has no scheduled start.
    public DateTime? NextStart => _startEnabled && SchedulerViewModel.TryParseTime(_startText, out var time)
        ? SchedulerViewModel.NextOccurrence(time, _owner.Now(), _recurrence switch
        {
            ScheduleRecurrence.Daily => Enum.GetValues<DayOfWeek>(),
            ScheduleRecurrence.Weekly => SelectedDays,
            _ => []
        })
        : null;

    private bool _isPeriodic;
    /// A queue repeats, or runs only when told to: two ways of saying it, stored
    /// together (`RepeatEveryMinutes == 0` is manual) so the two could never disagree.
    public bool IsPeriodic
    {
        get => _isPeriodic;
        set
        {
            // Edit returns false when the value is unchanged, so nothing further runs.
            if (!Edit(ref _isPeriodic, value)) return;
            Raise(nameof(IsOneTime), nameof(StatusText));
            // A period that cannot be stored would be dropped on save while this
            // still claimed to be periodic; so the stepper must land on a value.
            if (value && _repeatMinutes < 1) RepeatMinutes = 60;
            _owner.RaiseStartChanged();
        }
    }
    /// <summary>
    /// Setting IsOneTime goes through IsPeriodic, so the same notifications and the default period
    /// apply.
    /// </summary>
    public bool IsOneTime { get => !_isPeriodic; set => IsPeriodic = !value; }

    private bool _startEnabled;
    /// <summary>
    /// NextStart depends on these values, so a change re-raises the schedule-derived properties.
    /// </summary>
    public bool StartEnabled { get => _startEnabled; set { if (Edit(ref _startEnabled, value)) RaiseSchedule(); } }
    private string _startText = "";
    public string StartTimeText { get => _startText; set { if (Edit(ref _startText, value ?? "")) RaiseSchedule(); } }

    private ScheduleRecurrence _recurrence;
    public ScheduleRecurrence Recurrence
    {
        get => _recurrence;
        set
        {
            if (!Edit(ref _recurrence, value)) return;
            Raise(nameof(IsOnce), nameof(IsDaily), nameof(IsWeekly));
            // Picking "On these days" with none ticked would validate as an error;
            // today is the least surprising default.
            if (value == ScheduleRecurrence.Weekly && SelectedDays.Count == 0)
            {
                var today = _owner.Now().DayOfWeek;
                // Load(true) ticks the day without calling OnDaysChanged. The Recurrence edit has
                // already set dirty, and RaiseSchedule follows. When Load itself sets Weekly, the
                // day loop after it overwrites this tick.
                Days.First(d => d.Day == today).Load(true);
            }
            RaiseSchedule();
        }
    }
    /// <summary>
    /// These setters act only on true, so a radio button turning off does not change the
    /// recurrence.
    /// </summary>
    public bool IsOnce { get => _recurrence == ScheduleRecurrence.Once; set { if (value) Recurrence = ScheduleRecurrence.Once; } }
    public bool IsDaily { get => _recurrence == ScheduleRecurrence.Daily; set { if (value) Recurrence = ScheduleRecurrence.Daily; } }
    public bool IsWeekly { get => _recurrence == ScheduleRecurrence.Weekly; set { if (value) Recurrence = ScheduleRecurrence.Weekly; } }

    public IReadOnlyList<DayToggle> Days { get; }
    /// <summary>
    /// The selected days come back in the display order of Days, not in enum order.
    /// </summary>
    public IReadOnlyList<DayOfWeek> SelectedDays => [.. Days.Where(d => d.IsChecked).Select(d => d.Day)];

    private bool _stopEnabled;
    /// <summary>
    /// The stop values are not part of NextStart, so they only mark the queue dirty.
    /// </summary>
    public bool StopEnabled { get => _stopEnabled; set => Edit(ref _stopEnabled, value); }
    private string _stopText = "";
    public string StopTimeText { get => _stopText; set => Edit(ref _stopText, value ?? ""); }

    /// <summary>
    /// The numeric values are kept as doubles and are rounded and clamped only in ToDefinition.
    /// </summary>
    private double _repeatMinutes;
    public double RepeatMinutes { get => _repeatMinutes; set => Edit(ref _repeatMinutes, value); }
    private double _maxConcurrent;
    public double MaxConcurrent { get => _maxConcurrent; set => Edit(ref _maxConcurrent, value); }
    private double _retries;
    public double RetryFailed { get => _retries; set => Edit(ref _retries, value); }

    private CompletionAction _onComplete;
    public CompletionAction OnComplete { get => _onComplete; set { if (Edit(ref _onComplete, value)) Raise(nameof(SelectedCompletion)); } }
    public Choice<CompletionAction>? SelectedCompletion
    {
        // This is null when no owner choice matches the current action.
        get => _owner.CompletionChoices.FirstOrDefault(c => c.Value == _onComplete);
        // A null selection is ignored, so the current action stays.
        set { if (value is not null) OnComplete = value.Value; }
    }

    private bool _isDirty;
    public bool IsDirty
    {
        get => _isDirty;
        private set { if (Set(ref _isDirty, value)) _owner.OnQueueDirtyChanged(); }
    }

    /// <summary>
    /// Day changes made while loading are ignored. Otherwise they mark the queue dirty and refresh
    /// the schedule texts.
    /// </summary>
    internal void OnDaysChanged() { if (!_loading) { IsDirty = true; RaiseSchedule(); } }

    private void RaiseSchedule() => Raise(nameof(NextStart), nameof(StatusText), nameof(SelectedDays));

    /// <summary>
    /// Set raises the change under the caller's property name; outside Load a real change also sets
    /// IsDirty.
    /// </summary>
    private bool Edit<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!Set(ref field, value, name)) return false;
        if (!_loading) IsDirty = true;
        return true;
    }

    internal void Load(QueueDefinition def)
    {
        _loading = true;
        try
        {
            // A missing schedule is read as a default ScheduleDefinition.
            var schedule = def.Schedule ?? new ScheduleDefinition();
            CustomName = def.Name;
            // IsPeriodic is set first, because its setter may put 60 into RepeatMinutes; the next
            // line then writes the stored value. A manual queue (0) still gets 60, so switching it
            // to periodic starts at one hour.
            IsPeriodic = schedule.RepeatEveryMinutes > 0;
            RepeatMinutes = schedule.RepeatEveryMinutes > 0 ? schedule.RepeatEveryMinutes : 60;
            StartEnabled = schedule.StartEnabled;
            StartTimeText = SchedulerViewModel.FormatTime(schedule.StartTime);
            StopEnabled = schedule.StopEnabled;
            StopTimeText = SchedulerViewModel.FormatTime(schedule.StopTime);

            // Duplicates are removed before counting, so [Mon, Mon] counts as 1 day and gives
            // Weekly; only 7 distinct days give Daily.
            var days = schedule.Days?.Distinct().ToList() ?? [];
            Recurrence = days.Count == 0 ? ScheduleRecurrence.Once
                       : days.Count == 7 ? ScheduleRecurrence.Daily
                       : ScheduleRecurrence.Weekly;
            foreach (var day in Days) day.Load(days.Contains(day.Day));

            // The loaded limits are clamped into the same ranges that ToDefinition writes.
            MaxConcurrent = Math.Clamp(def.MaxConcurrent, 1, 32);
            RetryFailed = Math.Clamp(def.RetryFailed, 0, 100);
            OnComplete = def.OnComplete;
        }
        finally { _loading = false; }
        // This runs after the flag drops, so a reload clears any earlier dirty state and the owner
        // hears about it.
        IsDirty = false;
        RaiseSchedule();
    }

    /// Empty when there is nothing to complain about yet.
    public List<string> Validate()
    {
        var errors = new List<string>();
        if (_startEnabled && !SchedulerViewModel.TryParseTime(_startText, out _))
            errors.Add(Loc.Get("S.Scheduler.Validation.StartTime"));
        if (_stopEnabled && !SchedulerViewModel.TryParseTime(_stopText, out _))
            errors.Add(Loc.Get("S.Scheduler.Validation.StopTime"));
        // A weekly schedule with no days counts as an error only when a start time is enabled.
        if (_startEnabled && _recurrence == ScheduleRecurrence.Weekly && SelectedDays.Count == 0)
            errors.Add(Loc.Get("S.Scheduler.Validation.Days"));
        return errors;
    }

    public QueueDefinition ToDefinition(QueueDefinition current)
    {
        SchedulerViewModel.TryParseTime(_startText, out var start);
        SchedulerViewModel.TryParseTime(_stopText, out var stop);
        // A built-in queue keeps its current name. Running and RunningSince always come from the
        // current definition.
        var def = new QueueDefinition
        {
            Id = Id,
            Name = IsBuiltIn ? current.Name : _customName!,
            BuiltIn = IsBuiltIn,
            MaxConcurrent = (int)Math.Clamp(Math.Round(_maxConcurrent), 1, 32),
            RetryFailed = (int)Math.Clamp(Math.Round(_retries), 0, 100),
            OnComplete = _onComplete,
            Running = current.Running,
            RunningSince = current.RunningSince
        };
        // A disabled time keeps the current definition's value, or 02:00 for start and 08:00 for
        // stop when there is no schedule. RepeatEveryMinutes is 0 for a manual queue; otherwise it
        // is rounded and clamped to 1..10080, so 0.4 rounds to 0 and becomes 1.
        def.Schedule = new ScheduleDefinition
        {
            StartEnabled = _startEnabled,
            StartTime = _startEnabled ? start : current.Schedule?.StartTime ?? new TimeSpan(2, 0, 0),
            Days = _recurrence switch
            {
                ScheduleRecurrence.Daily => [.. Enum.GetValues<DayOfWeek>()],
                ScheduleRecurrence.Weekly => [.. SelectedDays],
                _ => []
            },
            StopEnabled = _stopEnabled,
            StopTime = _stopEnabled ? stop : current.Schedule?.StopTime ?? new TimeSpan(8, 0, 0),
            RepeatEveryMinutes = _isPeriodic ? (int)Math.Clamp(Math.Round(_repeatMinutes), 1, 7 * 24 * 60) : 0
        };
        return def;
    }

    public void Refresh()
    {
        // The day labels, name and status are raised again so they show in the current language.
        foreach (var day in Days) day.Refresh();
        Raise(nameof(DisplayName), nameof(StatusText));
    }
}
