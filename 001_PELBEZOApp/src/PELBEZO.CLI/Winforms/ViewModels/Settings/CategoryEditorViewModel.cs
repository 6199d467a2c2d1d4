using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// Add or edit one category: its name, the file types it catches and where its files go. Built-in
/// categories keep their key, and their name is not editable.
/// </summary>
public sealed class CategoryEditorViewModel : ViewModelBase
{
    private readonly ISettingsShell _shell;
    private readonly IReadOnlyCollection<string> _otherNames;

    private string _name;
    private string _extensionsText;
    private string _folder;
    private string? _nameError;
    private string? _typesError;
    private string? _folderError;
    private RelayCommand? _browse;

    public CategoryEditorViewModel(ISettingsShell shell, CategoryRow? row, string defaultFolder, IEnumerable<string> otherNames)
    {
        _shell = shell;
        // Copied once so every Validate checks against the same names.
        _otherNames = otherNames.ToList();

        IsNew = row is null;
        IsBuiltIn = row?.IsBuiltIn ?? false;

        // A user category's key is what its files are sorted by, so it is chosen once, here, and never reused.
        Key = row?.Key ?? "Custom." + Guid.NewGuid().ToString("N")[..12];

        // A built-in row shows its display name, which cannot be edited; a user row starts from
        // its own name, or empty.
        _name = row is { IsBuiltIn: false } ? row.CustomName ?? "" : row?.DisplayName ?? "";
        _extensionsText = row is null ? "" : SettingsValidation.JoinExtensions(row.Extensions);
        _folder = row?.Folder ?? defaultFolder;
        DefaultFolder = defaultFolder;
    }

    public string Key { get; }
    public bool IsNew { get; }
    public bool IsBuiltIn { get; }
    public bool CanEditName => !IsBuiltIn;

    public CategoryIconKind IconKind => CategoryNames.Icon(Key, IsBuiltIn);
    public string DefaultFolder { get; }

    public string Title => Loc.Get(IsNew ? "S.Options.Categories.AddTitle" : "S.Options.Categories.EditTitle");

    public string Name
    {
        get => _name;
        set
        {
            // Set reports false for an unchanged value; leaving here keeps the folder and any name
            // error as they are.
            if (!Set(ref _name, value ?? ""))
            {
                return;
            }

            // A new category's default folder is made out of what it is called, so naming a folder is not
            // left until after filling everything else in.
            if (IsNew && !string.IsNullOrWhiteSpace(value) && SettingsValidation.IsFolderPath(DefaultFolder) && IsAutoFolder(_folder))
            {
                // Only while the folder is empty, the default itself or a direct child of it
                // (trailing backslashes ignored). Renaming again replaces the earlier guess, and a
                // folder picked elsewhere is kept. With default "D:\Lib", "a/b" gives
                // "D:\Lib\a_b".
                Folder = Path.Combine(DefaultFolder, SanitizeFolderName(value.Trim()));
            }

            NameError = null;
        }
    }

    public string ExtensionsText { get => _extensionsText; set { if (Set(ref _extensionsText, value ?? "")) TypesError = null; } }
    public string Folder { get => _folder; set { if (Set(ref _folder, value ?? "")) FolderError = null; } }

    public string? NameError { get => _nameError; private set { if (Set(ref _nameError, value)) RaiseErrors(); } }
    public string? TypesError { get => _typesError; private set { if (Set(ref _typesError, value)) RaiseErrors(); } }
    public string? FolderError { get => _folderError; private set { if (Set(ref _folderError, value)) RaiseErrors(); } }

    public string? Error => _nameError ?? _typesError ?? _folderError;
    public bool HasError => Error is not null;

    /// <summary>
    /// Same order as Error, so the focused field is the one whose message is shown.
    /// </summary>
    public string? FirstInvalidField => _nameError is not null ? "NameBox" : _typesError is not null ? "Types" : _folderError is null ? null : "Folder";

    /// <summary>
    /// These three are derived from the error fields and raise no change of their own.
    /// </summary>
    private void RaiseErrors() => Raise(nameof(Error), nameof(HasError), nameof(FirstInvalidField));

    public ICommand BrowseCommand => _browse ??= new RelayCommand(() =>
    {
        // Starts from the current folder only when it is a usable path. Null means the pick was
        // cancelled, and the folder stays.
        var folder = _shell.PickFolder(SettingsValidation.IsFolderPath(Folder) ? Folder : DefaultFolder, Loc.Get("S.Options.CategoryFolder"));
        if (folder is not null)
        {
            Folder = folder;
        }
    });

    /// <summary>What the typed types come down to, for showing the count as one types.</summary>
    public IReadOnlyList<string> ParsedExtensions => SettingsValidation.ParseExtensions(ExtensionsText, out _);

    /// <summary>Checks everything and reports the first problem found, focusing nothing itself; the caller does that from <see cref="FirstInvalidField"/>.</summary>
    public bool Validate()
    {
        string? nameError = null;
        if (!IsBuiltIn)
        {
            var trimmed = Name.Trim();
            if (trimmed.Length == 0)
            {
                nameError = Loc.Get("S.Options.Validation.CategoryName");
            }
            else if (_otherNames.Contains(trimmed, StringComparer.CurrentCultureIgnoreCase))
            {
                nameError = Loc.Get("S.Options.Validation.CategoryDuplicate");
            }
        }

        // Every error is assigned, null included, so problems from an earlier run are cleared.
        NameError = nameError;

        SettingsValidation.ParseExtensions(ExtensionsText, out var invalid);
        // Lists at most five bad types. A built-in category may be left with none, but a user
        // category needs at least one.
        TypesError = invalid.Count > 0
            ? Loc.Format("S.Options.Validation.FileTypes", string.Join(" ", invalid.Take(5)))
            : IsBuiltIn || SettingsValidation.SplitList(ExtensionsText).Count > 0 ? null : Loc.Get("S.Options.Validation.CategoryTypes");

        FolderError = SettingsValidation.IsFolderPath(Folder) ? null : Loc.Get("S.Options.Validation.Folder");

        return !HasError;
    }

    /// <summary>A folder still in the library's own layout, as opposed to one the user chose on purpose.</summary>
    private bool IsAutoFolder(string folder) => string.IsNullOrWhiteSpace(folder)
        || string.Equals(folder.TrimEnd('\\'), DefaultFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
        || string.Equals(Path.GetDirectoryName(folder.TrimEnd('\\')), DefaultFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static string SanitizeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim(' ', '.');

        // A name of only dots and spaces, such as "..", cleans down to nothing and becomes "_".
        return cleaned.Length == 0 ? "_" : cleaned;
    }
}
