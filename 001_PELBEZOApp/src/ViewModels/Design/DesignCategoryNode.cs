using System.Collections.Generic;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;

namespace Pelbezo.App.ViewModels.Design;

/// <summary>A fake category node for the design-time tree: a display count and a matching
/// predicate.</summary>
public sealed class DesignCategoryNode : DesignObservable, ICategoryNode
{
    private readonly string _titleKey;
    private readonly Func<int>? _count;
    private bool _expanded;
    private bool _selected;

    public DesignCategoryNode(string key, string titleKey, CategoryIconKind icon, Func<int>? count = null)
    {
        _titleKey = titleKey;
        _count = count;
        _expanded = true;
        Key = key;
        IconKind = icon;
        ChildNodes = [];
        Predicate = _ => true;
    }

    public string Key { get; }
    public CategoryIconKind IconKind { get; }

    /// <summary>A fixed display title — beats the resource key.</summary>
    public string? CustomTitle { get; init; }
    public string Title => CustomTitle ?? Localization.Loc.Get(_titleKey);

    public string CountText
    {
        get
        {
            if (_count is null) return "";
            var n = _count();
            return n <= 0 ? "" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public List<DesignCategoryNode> ChildNodes { get; }
    public IReadOnlyList<ICategoryNode> Children => ChildNodes;

    /// <summary>Decides which rows belong to the node; by default all.</summary>
    public Func<DesignDownloadRow, bool> Predicate { get; init; }

    public bool IsExpanded
    {
        get => _expanded;
        set => Set(ref _expanded, value);
    }

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public void RefreshTexts()
    {
        RaiseAll();
        foreach (var child in ChildNodes) child.RefreshTexts();
    }

    /// <summary>A node plus its entire subtree by a depth-first walk.</summary>
    public IEnumerable<DesignCategoryNode> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in ChildNodes)
            foreach (var node in child.SelfAndDescendants())
                yield return node;
    }
}
