/*
 * Builds the fixed table of keyboard shortcuts shown in settings and keeps its text in the current
 * UI language. ShortcutsViewModel creates the groups, and each group holds items that pair a
 * localization key with one or more gesture strings. When LocalizationManager raises
 * LanguageChanged, every group re-raises its title and then asks each of its items to re-raise
 * their descriptions. Call Dispose to detach from that static event.
 */
namespace Pelbezo.App.ViewModels.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using Pelbezo.App.Localization;

/// <summary>
/// Keys holds one gesture split into display labels. IsAlternative is false only for an item's
/// first gesture.
/// </summary>
public sealed record ShortcutGesture(IReadOnlyList<string> Keys, bool IsAlternative);

public sealed class ShortcutItem : ViewModelBase
{
    private readonly string descriptionKey;
    private readonly string[] gestures;

    public string Description => Loc.Get(descriptionKey);

    public IReadOnlyList<ShortcutGesture> Gestures { get; }

    /// <summary>
    /// Joins the raw, unlocalized gesture strings, giving for example "Alt, F10".
    /// </summary>
    public string GesturesText => string.Join(", ", gestures);

    public ShortcutItem(string descriptionKey, params string[] gestures)
    {
        this.descriptionKey = descriptionKey;
        this.gestures = gestures;
        // "Ctrl+Shift+C" becomes [Ctrl, Shift, C] and "Alt+Down" becomes [Alt, ↓]. For the
        // gestures "Alt", "F10", the F10 gesture is marked as an alternative.
        Gestures = gestures
            .Select((g, i) => new ShortcutGesture([.. g.Split('+').Select(CapLabel)], i > 0))
            .ToList();
    }

    /// <summary>
    /// Only Description is re-raised here; the key labels in Gestures were localized once, in the
    /// constructor.
    /// </summary>
    public void Refresh() => Raise(nameof(Description));

    private static string CapLabel(string key) => key switch
    {
        "Click" => Loc.Get("S.Shortcuts.Key.Click"),
        "Space" => Loc.Get("S.Shortcuts.Key.Space"),
        "Down" => "↓",
        "Up" => "↑",
        _ => key,
    };
}

public sealed class ShortcutGroup : ViewModelBase
{
    private readonly string titleKey;

    public string Title => Loc.Get(titleKey);

    public IReadOnlyList<ShortcutItem> Items { get; }

    public bool IsFirst { get; }

    public ShortcutGroup(string titleKey, IReadOnlyList<ShortcutItem> items, bool isFirst = false)
    {
        this.titleKey = titleKey;
        Items = items;
        IsFirst = isFirst;
    }

    public void Refresh()
    {
        Raise(nameof(Title));
        foreach (var item in Items)
        {
            item.Refresh();
        }
    }
}

public sealed class ShortcutsViewModel : ViewModelBase, IDisposable
{
    public IReadOnlyList<ShortcutGroup> Groups { get; }

    public ShortcutsViewModel()
    {
        // The order of this list is the display order, and only the first group passes isFirst.
        Groups =
        [
            new ShortcutGroup("S.Shortcuts.Group.Downloads",
            [
                new ShortcutItem("S.Shortcuts.AddUrl", "Ins", "Ctrl+N"),
                new ShortcutItem("S.Shortcuts.PasteLinks", "Ctrl+V"),
                new ShortcutItem("S.Shortcuts.Open", "Enter"),
                new ShortcutItem("S.Shortcuts.PauseResume", "Space"),
                new ShortcutItem("S.Shortcuts.Delete", "Del"),
                new ShortcutItem("S.Shortcuts.MoveRename", "F2"),
                new ShortcutItem("S.Shortcuts.OpenFolder", "Ctrl+E"),
                new ShortcutItem("S.Shortcuts.CopyAddress", "Ctrl+Shift+C"),
                new ShortcutItem("S.Shortcuts.Properties", "Alt+Enter"),
                new ShortcutItem("S.Shortcuts.SelectAll", "Ctrl+A"),
            ], isFirst: true),
            new ShortcutGroup("S.Shortcuts.Group.Window",
            [
                new ShortcutItem("S.Shortcuts.Search", "Ctrl+F"),
                new ShortcutItem("S.Shortcuts.ClearSearch", "Esc"),
                new ShortcutItem("S.Shortcuts.Menu", "Alt", "F10"),
                new ShortcutItem("S.Shortcuts.ContextMenu", "Shift+F10"),
                new ShortcutItem("S.Shortcuts.Help", "F1"),
            ]),
            new ShortcutGroup("S.Shortcuts.Group.Dialogs",
            [
                new ShortcutItem("S.Shortcuts.Confirm", "Enter"),
                new ShortcutItem("S.Shortcuts.Cancel", "Esc"),
                new ShortcutItem("S.Shortcuts.SplitMenu", "Alt+Down", "F4"),
                new ShortcutItem("S.Shortcuts.NextPage", "Ctrl+Tab"),
                new ShortcutItem("S.Shortcuts.PreviousPage", "Ctrl+Shift+Tab"),
            ]),
            new ShortcutGroup("S.Shortcuts.Group.Browser",
            [
                new ShortcutItem("S.Shortcuts.BrowserBypass", "Alt+Click"),
            ]),
        ];
        // This static event keeps the instance reachable until Dispose unsubscribes it.
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        foreach (var group in Groups)
        {
            group.Refresh();
        }
    }

    public void Dispose() => LocalizationManager.LanguageChanged -= OnLanguageChanged;
}
