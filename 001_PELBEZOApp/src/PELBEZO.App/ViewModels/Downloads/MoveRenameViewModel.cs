using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// Change the folder of a download, its file name, or both in one go.
///
/// Moving is not just a rename: the bytes already on disk have to travel too, and doing that while
/// the download is writing them would corrupt the transfer. So a download that is running or queued
/// is paused first, moved, and started again once the move has landed, so that nothing picks it up
/// half way through.
/// </summary>
public sealed class MoveRenameViewModel : ViewModelBase
{
    private readonly IDownloadsServices _services;
    private readonly Func<Action, Task> _background;
    private readonly Guid _id;
    private readonly string _originalName;
    private readonly string _originalFolder;

    private string _fileName;
    private string _folder;
    private bool _isBusy;
    private string? _errorTitle;
    private string? _errorMessage;
    private bool _isMoveBlocked;
    private IReadOnlyList<string> _recentFolders;

    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    /// How long a running download gets to let go of its file before the move gives up.
    public static TimeSpan PauseTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public MoveRenameViewModel(IDownloadsServices services, DownloadItem item,
                               Func<Action, Task>? background = null)
    {
        _services = services;
        _background = background ?? (a => Task.Run(a));
        _id = item.Id;
        _originalName = item.FileName;
        _originalFolder = item.SaveDirectory;
        _fileName = item.FileName;
        _folder = item.SaveDirectory;
        IsCompleted = item.Status == DownloadStatus.Completed;

        _recentFolders = DownloadOptions.SettingsFolders(services);
        RecentFoldersTask = LoadRecentFoldersAsync();

        OkCommand = new AsyncRelayCommand(ApplyAsync, () => CanApply);
        CancelCommand = new RelayCommand(() => Interaction.Close(false), () => !IsBusy);
        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
    }

    public AsyncRelayCommand OkCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }

    /// A download that is already finished says so in its own window, not in a generic error.
    public bool IsCompleted { get; }

    public IReadOnlyList<string> RecentFolders => _recentFolders;
    public Task RecentFoldersTask { get; }

    public string FileName
    {
        get => _fileName;
        set
        {
            if (!Set(ref _fileName, value ?? ""))
                return;
            ClearError();
            Raise(nameof(FileNameError), nameof(HasFileNameError));
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    public string Folder
    {
        get => _folder;
        set
        {
            if (!Set(ref _folder, value ?? ""))
                return;
            ClearError();
            Raise(nameof(FolderError), nameof(HasFolderError), nameof(IsMove), nameof(ShowMoveHint));
            RefreshState();
        }
    }

    public string? FileNameError => string.IsNullOrWhiteSpace(FileName)
        ? Pelbezo.App.Localization.Loc.Get("S.Dl.FileInfo.NameRequired")
        : DownloadFileNames.IsValidFileName(FileName.Trim()) ? null
        : Pelbezo.App.Localization.Loc.Get("S.Dialog.InvalidName");
    public bool HasFileNameError => FileNameError != null;

    public string? FolderError => !FileInfoViewModel.IsValidFolder(Folder)
        ? Pelbezo.App.Localization.Loc.Get("S.Dl.FileInfo.InvalidFolder") : null;
    public bool HasFolderError => FolderError != null;

    /// True when the chosen folder differs from where the file lives now.
    public bool IsMove => !SameFolder(Folder, _originalFolder);

    /// A hint only makes sense when the move is actually going to happen.
    public bool ShowMoveHint => IsMove && !IsMoveBlocked;

    /// A DASH download is a folder of streams, not a file that can be yanked out from under it.
    /// Renaming its part file while it writes would be undone almost at once, so a move of one is
    /// refused rather than half done.
    public bool IsMoveBlocked
    {
        get => _isMoveBlocked;
        private set
        {
            if (!Set(ref _isMoveBlocked, value))
                return;
            Raise(nameof(ShowMoveHint));
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    /// The window opens on a snapshot, and a download keeps going under it. Callers call this when
    /// they find the window still up after a while, so that a move which became impossible in the
    /// meantime is refused rather than attempted.
    public void RefreshState()
    {
        IsMoveBlocked = IsMove
            && _services.Find(_id) is { Kind: DownloadKind.Dash, IsActive: true };
        OkCommand.RaiseCanExecuteChanged();
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value))
                return;
            OkCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            BrowseCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ErrorTitle => _errorTitle;
    public string? ErrorMessage => _errorMessage;
    public bool HasError => _errorTitle != null;

    private void SetError(string title, string? message = null)
    {
        _errorTitle = title;
        _errorMessage = message;
        Raise(nameof(ErrorTitle), nameof(ErrorMessage), nameof(HasError));
    }

    private void ClearError()
    {
        if (_errorTitle == null)
            return;
        _errorTitle = _errorMessage = null;
        Raise(nameof(ErrorTitle), nameof(ErrorMessage), nameof(HasError));
    }

    public bool CanApply =>
        !IsBusy && !HasFileNameError && !HasFolderError && !IsMoveBlocked;

    // ------------------------------------------------------------------ actions

    public async Task ApplyAsync()
    {
        if (!CanApply)
            return;
        IsBusy = true;
        try
        {
            string name = FileName.Trim();
            string folder = Folder.Trim();
            var item = _services.Find(_id);
            if (item == null)
            {
                SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.GoneTitle"),
                         Pelbezo.App.Localization.Loc.Get("S.Dl.Move.Gone"));
                return;
            }

            // A plain rename goes through the model, which refuses a name that is already taken.
            if (!IsMove)
            {
                if (!await RenameInPlaceAsync(folder, name))
                    return;
                ClearError();
                Interaction.Close(true);
                return;
            }

            if (!await MoveAsync(item, folder, name))
                return;
            ClearError();
            Interaction.Close(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or ArgumentException or InvalidOperationException)
        {
            Log.Error("The download could not be moved", ex);
            SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.FailedTitle"),
                     Pelbezo.App.Localization.Loc.Get("S.Dl.Move.Failed"));
        }
        catch (OperationCanceledException)
        {
            SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.FailedTitle"),
                     Pelbezo.App.Localization.Loc.Get("S.Dl.Move.Failed"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<bool> RenameInPlaceAsync(string folder, string name)
    {
        if (_services.Rename(_id, name))
            return true;

        // The model refuses a name already taken in this folder, but never says whether it even
        // checked - so ask separately, to say why it failed rather than just that it did.
        bool taken = !string.Equals(name, _originalName, StringComparison.OrdinalIgnoreCase)
                     && await TargetExistsAsync(folder, name);
        if (taken)
            SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.TakenTitle"),
                     Pelbezo.App.Localization.Loc.Get("S.Dl.Move.TakenHint"));
        else
            SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.BusyTitle"),
                     Pelbezo.App.Localization.Loc.Get("S.Dl.Move.Busy"));
        return false;
    }

    private async Task<bool> MoveAsync(DownloadItem item, string folder, string name)
    {
        if (await TargetExistsAsync(folder, name))
        {
            SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.TakenTitle"),
                     Pelbezo.App.Localization.Loc.Get("S.Dl.Move.TakenHint"));
            return false;
        }

        if (item.Kind == DownloadKind.Dash && item.IsActive)
        {
            RefreshState();
            return false;
        }

        bool resume = item.IsActive || item.Status == DownloadStatus.Queued;
        if (resume)
        {
            _services.Pause(_id);
            if (!await WaitUntilIdleAsync())
            {
                SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.BusyTitle"),
                         Pelbezo.App.Localization.Loc.Get("S.Dl.Move.Busy"));
                _services.Start(_id);
                return false;
            }
        }

        try
        {
            bool renamed = string.Equals(name, item.FileName, StringComparison.Ordinal)
                           || _services.Rename(_id, name);
            await MoveFilesAsync(item, folder, item.FileName);

            if (!_services.SetSaveDirectory(_id, folder))
            {
                var atNewFolder = new DownloadItem
                {
                    FileName = item.FileName,
                    SaveDirectory = folder,
                    Status = item.Status,
                };
                await MoveFilesAsync(atNewFolder, item.SaveDirectory, item.FileName);
                SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.BusyTitle"),
                         Pelbezo.App.Localization.Loc.Get("S.Dl.Move.Busy"));
                return false;
            }

            if (!renamed && !_services.Rename(_id, name))
            {
                SetError(Pelbezo.App.Localization.Loc.Get("S.Dl.Move.MovedNotRenamedTitle"),
                         Pelbezo.App.Localization.Loc.Get("S.Dl.Move.MovedNotRenamedHint"));
                return false;
            }
            return true;
        }
        finally
        {
            if (resume)
            {
                if (_services.Find(_id) is { CanStart: true })
                    _services.Start(_id);
            }
        }
    }

    /// A part file belongs with the rest of its download, not with the finished file and not
    /// stranded in the folder it started in - it is resumed from wherever the download points.
    private async Task MoveFilesAsync(DownloadItem item, string folder, string name)
    {
        string target = Path.Combine(folder, name);
        bool completed = item.Status == DownloadStatus.Completed;
        string source = completed ? item.FullPath : item.PartPath;

        bool exists = false;
        await _background(() => exists = _services.FileExists(source));
        if (!exists)
            return;

        await _services.MoveFileAsync(source, completed ? target : target + DownloadItem.PartSuffix, CancellationToken.None);
    }

    private async Task<bool> TargetExistsAsync(string folder, string name)
    {
        bool exists = false;
        await _background(() => exists = _services.TargetExists(folder, name));
        return exists;
    }

    private async Task<bool> WaitUntilIdleAsync()
    {
        var deadline = DateTime.UtcNow + PauseTimeout;
        while (DateTime.UtcNow < deadline)
        {
            var item = _services.Find(_id);
            if (item is null || !item.IsActive)
                return true;
            await Task.Delay(100);
        }
        return false;
    }

    // ------------------------------------------------------------------ folders

    private async Task LoadRecentFoldersAsync()
    {
        try
        {
            var folders = await DownloadOptions.RecentFoldersAsync(_services, _background);
            if (IsDisposed)
                return;
            _recentFolders = folders;
            Raise(nameof(RecentFolders));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or ArgumentException or InvalidOperationException)
        {
            Log.Warn("The recent folders could not be read", ex);
        }
    }

    private void Browse()
    {
        string? picked = Interaction.PickFolder(
            FileInfoViewModel.IsValidFolder(Folder) ? Folder.Trim() : null);
        if (!string.IsNullOrWhiteSpace(picked))
            Folder = picked;
    }

    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator((a ?? "").Trim()),
                      Path.TrimEndingDirectorySeparator((b ?? "").Trim()),
                      StringComparison.OrdinalIgnoreCase);
}
