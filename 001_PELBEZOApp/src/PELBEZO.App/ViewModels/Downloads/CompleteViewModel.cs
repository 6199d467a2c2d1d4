using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// The finished-download dialog: where the file is, its size, and what to do with it. Exists only when
/// "show the dialog when a download finishes" is on, so finishing every download is not a matter of
/// dismissing one dialog after another.
/// <para>
/// Its buttons answer for the file being there; once it is not, only the ones that are still of use are
/// offered, with the reason on the page: the size the file had, and where it was saved, stay, so the
/// dialog still says what the download was.
/// </para>
/// </summary>
public sealed class CompleteViewModel : ViewModelBase
{
    private readonly IDownloadsServices _services;
    private readonly DownloadItem _item;

    private bool _dontShowAgain;
    private bool _fileExists;

    /// <summary>The dialog's wiring.</summary>
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    public CompleteViewModel(IDownloadsServices services, DownloadItem item)
    {
        _services = services;
        _item = item;
        _dontShowAgain = !services.Settings.General.ShowCompleteDialog;
        _fileExists = services.FileExists(item.FullPath);

        OpenCommand = new RelayCommand(() => Run(() => _services.OpenFile(FilePath), needsFile: true), () => FileExists);
        OpenWithCommand = new RelayCommand(() => Run(() => _services.OpenWith(FilePath), needsFile: true), () => FileExists);
        OpenFolderCommand = new RelayCommand(() => Run(() => _services.ShowInFolder(FilePath), needsFile: false));
        CloseCommand = new RelayCommand(() => Interaction.Close(false));
        CopyAddressCommand = new RelayCommand(() => _services.SetClipboardText(RealUrl));
    }

    #region Commands

    public RelayCommand OpenCommand { get; }
    public RelayCommand OpenWithCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand CopyAddressCommand { get; }

    #endregion

    public Guid Id => _item.Id;
    public string FileName => _item.FileName;
    public string FilePath => _item.FullPath;

    /// <summary>The media item's page when it has one, the download's own address otherwise.</summary>
    private string RealUrl => _item.Kind != DownloadKind.MediaItem || string.IsNullOrEmpty(_item.Media?.PageUrl)
        ? _item.Url
        : _item.Media.PageUrl;

    public string Url => DownloadUrl.MaskPassword(RealUrl);
    public string Folder => _item.SaveDirectory;

    public long SizeBytes => _item.TotalBytes > 0 ? _item.TotalBytes : _item.CurrentDownloaded;

    public string SizeLine => Loc.Format("S.Dl.Complete.DownloadedSize",
        Format.Bytes(Math.Max(0, SizeBytes)), Math.Max(0, SizeBytes).ToString("N0", CultureInfo.InvariantCulture));

    /// <summary>
    /// Whether the file the download wrote is still where it was saved. The dialog and its buttons were
    /// laid out before the file went missing; this keeps them telling the truth.
    /// </summary>
    public bool FileExists => _fileExists;
    public bool IsMissing => !FileExists;

    /// <summary>
    /// The subtitles that were asked for and turned out missing, spelled as languages — or <c>null</c>
    /// when nothing asked was missing.
    /// </summary>
    public string MissingSubtitlesText
    {
        get
        {
            var missing = _item.Media?.MissingSubtitles;
            if (missing is not { Count: > 0 }) return null;
            return string.Join(LocalizationManager.IsRightToLeft ? "، " : ", ",
                missing.Keys.Select(LanguageName).Distinct(StringComparer.CurrentCulture).Order(StringComparer.CurrentCulture));
        }
    }

    internal static string LanguageName(string code)
    {
        // The code as the platform reads it, then shorter forms, each trimmed of its last part
        // (“pt-BR”→“pt”).
        string name = (code ?? "").Trim().Replace('_', '-');
        while (name.Length > 0)
        {
            try
            {
                var culture = CultureInfo.GetCultureInfo(name, true);
                if (!string.IsNullOrWhiteSpace(culture.DisplayName)
                    && culture.LCID != CultureInfo.InvariantCulture.LCID) // The invariant culture is no language.
                {
                    return Capitalize(culture.DisplayName);
                }
            }
            catch (CultureNotFoundException) { }

            int dash = name.LastIndexOf('-');
            name = dash > 0 ? name.Substring(0, dash) : "";
        }

        return Loc.Format("S.Dl.Complete.OtherLanguage", string.IsNullOrWhiteSpace(code) ? "?" : code.Trim());
    }

    private static string Capitalize(string name)
    {
        if (name.Length <= 0 || !char.IsLower(name[0])) return name;
        char first = char.ToUpper(name[0], CultureInfo.CurrentUICulture);
        return first + name[1..];
    }

    /// <summary>Whether there is a list of missing subtitles to show at all.</summary>
    public bool HasMissingSubtitles => MissingSubtitlesText is not null;

    #region The dialog's one toggle

    public bool DontShowAgain { get => _dontShowAgain; set => Set(ref _dontShowAgain, value); }

    /// <summary>The choice is saved when the dialog is closed, whatever the button that closed it.</summary>
    public void SaveChoice()
    {
        bool show = !DontShowAgain;
        if (_services.Settings.General.ShowCompleteDialog == show) return;
        _services.Settings.General.ShowCompleteDialog = show;
        _services.SaveSettings();
    }

    #endregion

    /// <summary>Looks again whether the file is there, and updates the buttons when that changed.</summary>
    public void RefreshFileState()
    {
        bool exists = _services.FileExists(FilePath);
        if (exists == _fileExists) return;

        _fileExists = exists;
        Raise(nameof(FileExists), nameof(IsMissing));
        OpenCommand.RaiseCanExecuteChanged();
        OpenWithCommand.RaiseCanExecuteChanged();
    }

    private void Run(Action action, bool needsFile)
    {
        RefreshFileState();
        if (!FileExists)
        {
            // Only what depends on the file being there is over; “Open the folder” depends on the
            // folder, and is still worth doing when only the file is gone.
            if (needsFile || !_services.DirectoryExists(Path.GetDirectoryName(FilePath) ?? ""))
            {
                Interaction.ShowMessage(Loc.Get("S.Complete.Title"), Loc.Get("S.Dl.Complete.Missing"), Views.Common.MessageKind.Warning);
                return;
            }
        }

        action();
        Interaction.Close(true);
    }
}
