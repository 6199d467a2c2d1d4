using System.Windows.Input;

using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
///     Makes a category of one's own. A name and the kinds of file that belong
///     in it; where they are saved is, unless chosen otherwise, the download
///     folder underneath the category's name.
/// </summary>
public sealed class CategoryEditorViewModel : ViewModelBase
{
    public CategoryEditorViewModel(IDownloadsServices services, string suggestedExtension)
    {
        _services = services;
        _extensions = string.IsNullOrWhiteSpace(suggestedExtension)
            ? "" : suggestedExtension.Trim().TrimStart('.').ToLowerInvariant();
        _folder = services.Settings.Save.DefaultFolder;
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => Interaction.Close(false));
        BrowseCommand = new RelayCommand(Browse);
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }

    /// <summary>
    ///     The category made, or null when the editor was cancelled.
    /// </summary>
    public Category? Result { get; private set; }

    private string _name = "";
    public string Name
    {
        get => _name;
        set
        {
            if (!Set(ref _name, value ?? "")) return;
            if (!_folderTouched)
            {
                // The folder follows the name, but only until a folder of
                // one's own is set. A name that is not a legal folder name
                // leaves the default folder in place.
                string text = Name.Trim();
                string leaf = DownloadFileNames.IsValidFileName(text) ? text : "";
                _folder = leaf.Length > 0
                    ? Path.Combine(_services.Settings.Save.DefaultFolder, leaf)
                    : _services.Settings.Save.DefaultFolder;
                Raise(nameof(Folder));
            }
            Raise(nameof(NameError), nameof(HasNameError));
        }
    }

    /// <summary>
    ///     The extensions, as typed: separated by spaces or commas, with or
    ///     without the dot.
    /// </summary>
    private string _extensions;
    public string Extensions { get => _extensions; set => Set(ref _extensions, value ?? ""); }

    private string _folder = "";
    public string Folder
    {
        get => _folder;
        set
        {
            _folderTouched = true;
            if (Set(ref _folder, value ?? "")) Raise(nameof(FolderError), nameof(HasFolderError));
        }
    }

    private bool _folderTouched;

    public string? NameError
    {
        get
        {
            if (!_validationRequested) return null;
            string name = Name.Trim();
            if (name.Length == 0) return Localization.Loc.Get("S.Dl.Category.NameRequired");
            if (_services.Settings.Categories.Any(c =>
                string.Equals(DownloadText.CategoryName(c), name, StringComparison.CurrentCultureIgnoreCase)
                || string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)))
                      return Localization.Loc.Get("S.Dl.Category.NameTaken");
            return null;
        }
    }

    public bool HasNameError => NameError is not null;

    public string? FolderError =>
        _validationRequested && !FileInfoViewModel.IsValidFolder(Folder)
            ? Localization.Loc.Get("S.Dl.FileInfo.InvalidFolder") : null;

    public bool HasFolderError => FolderError is not null;

    /// <summary>
    ///     What the box says, as extensions: one each, lower case, without a
    ///     leading dot or star. An empty list makes a category nothing lands in
    ///     on its own.
    /// </summary>
    public static List<string> ParseExtensions(string? text)
    {
        return (text ?? "").Split(new[]{' ', ',', ';', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length is > 0 and <= 16 && e.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '*' or '-' or '_'))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    ///     Makes the category and writes the settings. Refused while the name
    ///     is taken or the folder is not valid.
    /// </summary>
    public bool TrySave()
    {
        _validationRequested = true;
        Raise(nameof(NameError), nameof(HasNameError), nameof(FolderError), nameof(HasFolderError));
        if (HasNameError || HasFolderError) return false;
        string raw = "custom-" + new string(Name.Trim().ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).Take(24).ToArray());
        string key = raw.Length > "custom-".Length ? raw : "custom";
        int tries = 2;
        while (_services.Settings.Categories.Any(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)))
            key = (raw.Length > "custom-".Length ? raw : "custom") + "-" + tries++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var made = new Category
        {
            Key = key,
            Name = Name.Trim(),
            Extensions = ParseExtensions(Extensions),
            Folder = Folder.Trim(),
            BuiltIn = false
        };
        _services.Settings.Categories.Add(made);
        _services.SaveSettings();
        Result = made;
        return true;
    }

    private void Save()
    {
        if (TrySave()) Interaction.Close(true);
    }

    private void Browse()
    {
        // The picker starts in the typed folder only when that folder is valid.
        string? folder = Interaction.PickFolder(FileInfoViewModel.IsValidFolder(Folder) ? Folder.Trim() : null);
        if (!string.IsNullOrWhiteSpace(folder)) Folder = folder;
    }

    private bool _validationRequested;
    private readonly IDownloadsServices _services;
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;
}
