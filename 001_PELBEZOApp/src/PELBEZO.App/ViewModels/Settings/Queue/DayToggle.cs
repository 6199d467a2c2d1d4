/*
 * Holds one weekday checkbox of a queue's schedule. Ticking it by hand notifies the owning
 * QueueEditor, while Load sets the value without that call.
 */
using System;

using Pelbezo.App.Localization;

namespace Pelbezo.App.ViewModels.Settings;

public sealed class DayToggle : ViewModelBase
{
    private readonly QueueEditor _queue;
    private bool _isChecked;

    public DayToggle(DayOfWeek day, QueueEditor owner)
    {
        _queue = owner;
        Day = day;
    }

    public DayOfWeek Day { get; }
    /// <summary>
    /// The key uses the first three letters of the enum name, so Monday looks up "S.Day.Mon".
    /// </summary>
    public string Label => Loc.Get("S.Day." + Day.ToString()[..3]);

    public bool IsChecked
    {
        get => _isChecked;
        set { if (Set(ref _isChecked, value)) _queue.OnDaysChanged(); }
    }

    /// Applies a loaded value without telling the editor it was edited.
    internal void Load(bool value) => Set(ref _isChecked, value, nameof(IsChecked));

    /// <summary>
    /// This raises a change for Label so bindings call Loc.Get again and pick up the current
    /// language's day name.
    /// </summary>
    public void Refresh() => Raise("Label");
}
