/*
 * Edits the default save folder, the save flags and the category list. Each CategoryRow keeps
 * RelativeToDefault, its place under the default folder, worked out when it is loaded, added or
 * edited. When DefaultFolder changes, each row that was the default folder itself or a direct
 * child of it moves to the same place under the new root. Adding and editing open a
 * CategoryEditorViewModel through Owner.Actions.EditCategory and apply only when that returns
 * true, and deleting asks for confirmation and refuses built-in rows. OnLoad fills the page from
 * AppSettings, WriteTo copies it back, and Validate flags folder paths that are not valid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Settings;

public sealed class SaveToPage : OptionsPage
{
    private string _defaultFolder = "";
    private bool _useCategoryFolders, _preallocate, _rememberLastFolder;
    private CategoryRow? _selected;
    /// <summary>
    /// The commands are created on first use and kept, so a selection change can re-query Edit and
    /// Delete.
    /// </summary>
    private RelayCommand? _browse, _add, _edit, _delete;

    public ObservableCollection<CategoryRow> Categories { get; } = [];

    public SaveToPage(OptionsViewModel owner)
        : base(owner, "saveto", "S.Options.Nav.SaveTo", "I.SaveTo", ["save", "categories", "folders"])
    {
    }

    public string DefaultFolder
    {
        get => _defaultFolder;
        set
        {
            // Folders follow the default only when Edit reports an actual change.
            if (!Edit(ref _defaultFolder, value ?? "")) return;
            FollowDefaultFolder(_defaultFolder);
        }
    }
    public bool UseCategoryFolders { get => _useCategoryFolders; set => Edit(ref _useCategoryFolders, value); }
    public bool Preallocate { get => _preallocate; set => Edit(ref _preallocate, value); }
    public bool RememberLastFolder { get => _rememberLastFolder; set => Edit(ref _rememberLastFolder, value); }

    public CategoryRow? SelectedCategory
    {
        get => _selected;
        set
        {
            // An unchanged selection skips the re-query; the `?.` covers commands that have not
            // been created yet.
            if (!Set(ref _selected, value)) return;
            _edit?.RaiseCanExecuteChanged();
            _delete?.RaiseCanExecuteChanged();
        }
    }

    public ICommand BrowseCommand => _browse ??= new RelayCommand(() =>
    {
        var folder = Owner.Shell.PickFolder(
            SettingsValidation.IsFolderPath(DefaultFolder) ? DefaultFolder : null,
            Loc.Get("S.Options.DefaultFolder"));
        if (folder is not null) DefaultFolder = folder;
    });

    /// <summary>
    /// Add is unavailable when no editor action is set.
    /// </summary>
    public ICommand AddCategoryCommand => _add ??= new RelayCommand(AddCategory, () => Owner.Actions.EditCategory is not null);
    /// <summary>
    /// A row passed as the parameter wins; otherwise the selected row is used.
    /// </summary>
    public ICommand EditCategoryCommand => _edit ??= new RelayCommand(p => EditCategory(p as CategoryRow ?? SelectedCategory!),
        p => Owner.Actions.EditCategory is not null && (p as CategoryRow ?? SelectedCategory) is not null);
    public ICommand DeleteCategoryCommand => _delete ??= new RelayCommand(p => DeleteCategory(p as CategoryRow ?? SelectedCategory!),
        p => (p as CategoryRow ?? SelectedCategory) is { IsBuiltIn: false });

    /// <summary>
    /// The names of every other row are passed to the editor, leaving out the row being edited.
    /// </summary>
    private IEnumerable<string> NamesExcept(CategoryRow? row)
        => Categories.Where(c => c != row).Select(c => c.DisplayName);

    private void AddCategory()
    {
        var editor = new CategoryEditorViewModel(Owner.Shell, null, DefaultFolder, NamesExcept(null));
        // Both null (no action) and false leave the list unchanged.
        if (Owner.Actions.EditCategory?.Invoke(editor) != true) return;

        // Added rows are never built in; the name and folder are trimmed.
        var row = new CategoryRow(editor.Key, editor.Name.Trim(), editor.ParsedExtensions, editor.Folder.Trim(), false);
        row.RelativeToDefault = RelativeTo(row.Folder, DefaultFolder);
        Categories.Add(row);
        SelectedCategory = row;
        MarkEdited();
    }

    private void EditCategory(CategoryRow row)
    {
        if (row is null) return;
        var editor = new CategoryEditorViewModel(Owner.Shell, row, DefaultFolder, NamesExcept(row));
        if (Owner.Actions.EditCategory?.Invoke(editor) != true) return;

        // Built-in rows keep their names, while the extensions and folder are always taken from
        // the editor.
        if (!row.IsBuiltIn) row.CustomName = editor.Name.Trim();
        row.Extensions = editor.ParsedExtensions;
        row.Folder = editor.Folder.Trim();
        // The relation is worked out again so later default-folder changes follow the new folder.
        row.RelativeToDefault = RelativeTo(row.Folder, DefaultFolder);
        MarkEdited();
    }

    private void DeleteCategory(CategoryRow row)
    {
        if (row is null || row.IsBuiltIn) return;
        if (!Owner.Shell.Confirm(Loc.Get("S.Options.Categories.DeleteTitle"),
            Loc.Format("S.Options.Categories.DeleteConfirm", BidiText.Embed(row.DisplayName)),
            Loc.Get("S.Common.Delete"), destructive: true)) return;

        var index = Categories.IndexOf(row);
        Categories.Remove(row);
        // The selection moves to the row now at the deleted row's index, or to the last row.
        // Deleting index 3 of 4 rows leaves 3, and Clamp(3, 0, 2) selects index 2.
        SelectedCategory = Categories.Count == 0 ? null : Categories[Math.Clamp(index, 0, Categories.Count - 1)];
        MarkEdited();
    }

    /// <summary>
    /// Where a folder sits under the default folder: empty for the folder
    /// itself, its own name for a direct child, <c>null</c> otherwise.
    /// </summary>
    internal static string? RelativeTo(string folder, string root)
    {
        if (!SettingsValidation.IsFolderPath(folder) || !SettingsValidation.IsFolderPath(root)) return null;
        var path = Normalize(folder);
        var baseDir = Normalize(root);
        // With root C:\Downloads, the folder C:\Downloads\ gives "", C:\Downloads\Video gives
        // "Video", and C:\Downloads\Video\Clips gives null.
        if (string.Equals(path, baseDir, StringComparison.OrdinalIgnoreCase)) return "";
        return string.Equals(System.IO.Path.GetDirectoryName(path), baseDir, StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetFileName(path)
            : null;
    }

    /// <summary>
    /// Rows with a null relation stay put. Those with "" take the new root, and "Video" under new
    /// root D:\Files becomes D:\Files\Video. RelativeToDefault itself is not changed.
    /// </summary>
    private void FollowDefaultFolder(string newRoot)
    {
        if (!SettingsValidation.IsFolderPath(newRoot)) return;
        var normalized = Normalize(newRoot);
        foreach (var category in Categories)
            if (category.RelativeToDefault is { } relative)
                category.Folder = relative.Length == 0 ? normalized : System.IO.Path.Combine(normalized, relative);
    }

    /// <summary>
    /// Full paths with the trailing separator trimmed make "C:\Downloads\" and "C:\Downloads"
    /// compare equal.
    /// </summary>
    private static string Normalize(string path) => System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path.Trim()));

    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        foreach (var row in Categories) row.Refresh();
    }

    protected override void OnLoad(AppSettings s)
    {
        // Writing the field bypasses the DefaultFolder setter, so loading neither counts as an
        // edit nor moves category folders.
        _defaultFolder = s.Save.DefaultFolder;
        UseCategoryFolders = s.Save.UseCategoryFolders;
        Preallocate = s.Save.Preallocate;
        RememberLastFolder = s.Save.RememberLastFolder;

        Categories.Clear();
        foreach (var c in s.Categories)
            Categories.Add(new CategoryRow(c.Key, c.Name, c.Extensions, c.Folder, c.BuiltIn) { RelativeToDefault = RelativeTo(c.Folder, _defaultFolder) });
        SelectedCategory = Categories.FirstOrDefault();
    }

    public override void WriteTo(AppSettings s)
    {
        // The default folder is stored trimmed, and the category list is rebuilt from the rows in
        // their current order.
        s.Save.DefaultFolder = DefaultFolder.Trim();
        s.Save.UseCategoryFolders = UseCategoryFolders;
        s.Save.Preallocate = Preallocate;
        s.Save.RememberLastFolder = RememberLastFolder;
        s.Categories = [.. Categories.Select(c => c.ToModel())];
    }

    public override void Validate(List<string> errors)
    {
        // Each category with an invalid folder adds its own error under "CategoryList".
        if (!SettingsValidation.IsFolderPath(DefaultFolder)) AddFieldError(errors, nameof(DefaultFolder), Loc.Get("S.Options.Validation.DefaultFolder"));
        // Naming the category is what lets the user tell which folder is bad.
        foreach (var c in Categories)
            if (!SettingsValidation.IsFolderPath(c.Folder)) AddFieldError(errors, "CategoryList", Loc.Format("S.Options.Validation.CategoryFolder", c.DisplayName));
    }
}
