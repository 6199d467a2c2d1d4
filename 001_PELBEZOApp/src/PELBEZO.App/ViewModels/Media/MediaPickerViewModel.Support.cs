using System.Linq;
using System.Windows;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>File name, folder and category of the picker.</summary>
public sealed partial class MediaPickerViewModel
{
    /// <summary>Set once the user picked a folder of their own.</summary>
    private bool _folderChosen;

    /// <summary>The categories a download can be sorted into.</summary>
    private IReadOnlyList<CategoryChoice> _categories;

    private CategoryChoice? _selectedCategory;
    private bool _categoryChosen;
    private bool _settingCategory;

    public string FileName
    {
        get => _fileName;
        set
        {
            if (!Set(ref _fileName, value)) return;
            // Programmatic renames (entry switch, container change) follow the
            // picked quality; only a typed name survives.
            if (!_settingFileName) _fileNameEdited = true;
            Raise(nameof(CanDownload));
            Raise(nameof(FileNameDirection));
        }
    }

    /// <summary>Right-to-left names are shown right to left.</summary>
    public FlowDirection FileNameDirection => Controls.Ui.DetectDirection(_fileName);

    public string Folder
    {
        get => _folder;
        set => SetFolder(value, byUser: true);
    }

    /// <param name="byUser">Only a folder the user typed or picked counts as their own choice.</param>
    private void SetFolder(string? value, bool byUser)
    {
        value ??= "";
        if (byUser && !string.Equals(value, _folder, StringComparison.Ordinal)) _folderChosen = true;
        if (!Set(ref _folder, value))
        {
            Raise(nameof(FolderNoteText));
            return;
        }
        FolderError = null;
        Raise(nameof(FolderNoteText));
        Raise(nameof(CanDownload));
        UpdateFreeSpace();
    }

    /// <summary>The categories a download can be sorted into.</summary>
    public IReadOnlyList<CategoryChoice> Categories => _categories;

    /// <summary>A user's choice moves the folder to the category's own.</summary>
    public CategoryChoice? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (value is null || !Set(ref _selectedCategory, value)) return;
            if (_settingCategory) return; // Not the user's decision
            _categoryChosen = true;
            _folderChosen = false;
            SetFolder(_backend.CategoryFolder(value.Key), byUser: false);
            Raise(nameof(FolderNoteText));
        }
    }

    public IReadOnlyList<string> RecentFolders => _backend.RecentFolders;

    public string FreeSpaceText
    {
        get => _freeSpaceText;
        private set { if (Set(ref _freeSpaceText, value)) Raise(nameof(FolderNoteText)); }
    }

    /// <summary>Free space and whether the folder will be remembered.</summary>
    public string FolderNoteText => string.Join(" · ",
        new[] { _freeSpaceText, _folderChosen ? Loc.Get("S.Media.FolderRemembered") : "" }
            .Where(t => t.Length > 0));
}
