using System.Collections.ObjectModel;
using System.Globalization;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// A node of the category tree: a downloading state, the queues (with each queue as a
/// child), the file types, or the trash.
/// </summary>
public sealed class CategoryNodeViewModel : Observable, ICategoryNode
{
    private readonly string? _titleKey;
    private string? _customTitle;
    private string _title;
    private int _count;
    private string _countText = "";
    private bool _expanded;
    private bool _selected;

    public CategoryNodeViewModel(string key, CategoryScope scope, CategoryIconKind icon,
                                 string? titleKey, string? customTitle = null,
                                 string? categoryKey = null, string? queueId = null)
    {
        Key = key;
        Scope = scope;
        IconKind = icon;
        _titleKey = titleKey;
        _customTitle = customTitle;
        CategoryKey = categoryKey;
        QueueId = queueId;
        _title = ComposeTitle();
    }

    public string Key { get; }

    /// <summary>
    /// What a download has to qualify for. <see cref="CategoryScope.Queue"/>
    /// selects the single queue, <see cref="CategoryScope.Queues"/> selects every
    /// download that has one.
    /// </summary>
    public CategoryScope Scope { get; }
    public CategoryIconKind IconKind { get; }
    public string Title => _title;
    public string CountText => _countText;

    public int Count => _count;
    public string? CategoryKey { get; }

    /// <summary>
    /// Identity of the queue this node stands for, only set on queue child nodes.
    /// </summary>
    public string? QueueId { get; }

    public ObservableCollection<CategoryNodeViewModel> ChildNodes { get; } = new();
    public IReadOnlyList<ICategoryNode> Children => ChildNodes;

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

    /// <summary>
    /// Whether a download belongs to this branch: the scope selects the rows by their
    /// state or queue, and the category key restricts them to one category.
    /// </summary>
    public bool Matches(DownloadRowViewModel row)
    {
        bool scope = Scope switch
        {
            CategoryScope.All => true,
            CategoryScope.Unfinished => row.Status != Pelbezo.Core.Models.DownloadStatus.Complete,
            CategoryScope.Finished => row.Status == Pelbezo.Core.Models.DownloadStatus.Complete,
            CategoryScope.Queues => row.QueueId is not null,
            CategoryScope.Queue => string.Equals(row.QueueId, QueueId, StringComparison.Ordinal),
            _ => false,
        };
        return scope && (CategoryKey is null
            || string.Equals(row.CategoryKey, CategoryKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sets the number of downloads in the branch; the count is hidden for an empty
    /// branch.
    /// </summary>
    internal void SetCount(int count)
    {
        if (_count == count)
            return;
        _count = count;
        Raise(nameof(Count));
        SetText(ref _countText, count > 0 ? count.ToString(CultureInfo.InvariantCulture) : "",
                nameof(CountText));
    }

    /// <summary>
    /// Sets a custom title, overriding the localized one; <c>null</c> restores the
    /// localized title.
    /// </summary>
    internal void SetCustomTitle(string? title)
    {
        _customTitle = title;
        SetText(ref _title, ComposeTitle(), nameof(Title));
    }

    /// <summary>
    /// Re-reads the localized title after a language change.
    /// </summary>
    internal void RefreshTexts()
    {
        SetText(ref _title, ComposeTitle(), nameof(Title));
        foreach (var child in ChildNodes)
            child.RefreshTexts();
    }

    /// <summary>
    /// This node and all of its descendants.
    /// </summary>
    public IEnumerable<CategoryNodeViewModel> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in ChildNodes)
            foreach (var node in child.SelfAndDescendants())
                yield return node;
    }

    private string ComposeTitle() => _customTitle ?? (_titleKey is not null ? Loc.Get(_titleKey) : Key);
}
