/*
 * A design-time queue node with a fixed id and icon, a display name and a running flag that
 * notifies bindings when it changes.
 */
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;

namespace Pelbezo.App.ViewModels.Design;

/// <summary>A fake queue node for the design-time tree.</summary>
public sealed class DesignQueueItem : DesignObservable, IQueueItem
{
    private readonly string _nameKey;
    private readonly string? _customName;
    private bool _running;

    public DesignQueueItem(string id, string nameKey, string? customName, CategoryIconKind icon)
    {
        _nameKey = nameKey;
        _customName = customName;
        Id = id;
        IconKind = icon;
    }

    public string Id { get; }
    /// <summary>
    /// A custom name always beats the resource key. The name is resolved on each read, so
    /// RefreshTexts re-raising everything makes bindings fetch the text again.
    /// </summary>
    public string Name => _customName ?? Localization.Loc.Get(_nameKey);
    public CategoryIconKind IconKind { get; }

    public bool IsRunning
    {
        get => _running;
        set => Set(ref _running, value);
    }

    public void RefreshTexts() => RaiseAll();
}
