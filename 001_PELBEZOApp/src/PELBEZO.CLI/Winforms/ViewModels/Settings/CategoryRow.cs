using System.Collections.Generic;
using System.Linq;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// A row in the category editor's list. The built-in categories are supplied by the core, so a user row
/// is built around a <see cref="Category"/> and a built-in one only ever has its folder overridden.
/// </summary>
public sealed class CategoryRow : ViewModelBase
{
    private string _name;
    private List<string> _extensions;
    private string _folder;

    public CategoryRow(string key, string name, IEnumerable<string>? extensions, string folder, bool builtIn)
    {
        Key = key;
        _name = name;
        _extensions = extensions?.ToList() ?? [];
        _folder = folder;
        IsBuiltIn = builtIn;
    }

    public string Key { get; }
    public bool IsBuiltIn { get; }

    /// <summary>What the user typed; empty for a built-in one.</summary>
    public string CustomName { get => _name; set { if (Set(ref _name, value)) Raise(nameof(DisplayName)); } }
    public string DisplayName => CategoryNames.Display(Key, _name);

    public IReadOnlyList<string> Extensions
    {
        get => _extensions;
        set { _extensions = value.ToList(); Raise(nameof(Extensions)); Raise(nameof(ExtensionsText)); }
    }

    public string ExtensionsText => _extensions.Count == 0 ? Loc.Get("S.Options.Categories.AnyType") : string.Join(" ", _extensions);

    public string Folder { get => _folder; set => Set(ref _folder, value); }

	/// <summary>The folder relative to the default one, so moving the whole library does not have to be remembered per category.</summary>
	internal string? RelativeToDefault { get; set; }

    public CategoryIconKind IconKind => CategoryNames.Icon(Key, IsBuiltIn);

    /// <summary>Re-reads the strings, for a language change.</summary>
    public void Refresh() => Raise(nameof(DisplayName), nameof(ExtensionsText));

    public Category ToModel() => new()
    {
        Key = Key,
        Name = IsBuiltIn ? null : _name,
        Extensions = _extensions.ToList(),
        Folder = _folder,
        BuiltIn = IsBuiltIn,
    };
}

/// <summary>Displays and icons for the categories, by key; shared with the menu's filter list.</summary>
public static class CategoryNames
{
    public static string Display(string key, string customName) => key switch
    {
        "General" => Loc.Get("S.Category.General"),
        "Compressed" => Loc.Get("S.Category.Compressed"),
        "Documents" => Loc.Get("S.Category.Documents"),
        "Music" => Loc.Get("S.Category.Music"),
        "Programs" => Loc.Get("S.Category.Programs"),
        "Video" => Loc.Get("S.Category.Video"),
        _ => string.IsNullOrWhiteSpace(customName) ? key : customName,
    };

    public static CategoryIconKind Icon(string key, bool builtIn) => key switch
    {
        "General" => CategoryIconKind.General,
        "Compressed" => CategoryIconKind.Compressed,
        "Documents" => CategoryIconKind.Documents,
        "Music" => CategoryIconKind.Music,
        "Programs" => CategoryIconKind.Programs,
        "Video" => CategoryIconKind.Video,
        _ => builtIn ? CategoryIconKind.General : CategoryIconKind.Custom,
    };
}
