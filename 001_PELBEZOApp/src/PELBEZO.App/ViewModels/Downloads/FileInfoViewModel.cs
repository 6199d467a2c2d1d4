using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>The File Info sheet: the target, its size, and where it is going.</summary>
/// <remarks>
/// Probing runs in the background and the sheet opens at once: when the server answers HEAD
/// slowly or not at all the sheet says so instead of blocking.
///
/// The suggested name is the one from the header or the media title until the user types one;
/// after that it is no longer replaced. The category mirrors the name: while the user has not
/// chosen a category, the one the name maps to is selected, and the folder follows it unless
/// the user has chosen a folder.
/// </remarks>
public sealed class FileInfoViewModel : ViewModelBase
{
    /// <summary>How long to wait after the URL changes before probing it again.</summary>
    public static readonly TimeSpan ReprobeDelay = TimeSpan.FromMilliseconds(800);

    /// <summary>How long to wait after the name or folder changes before checking for a clash.</summary>
    public static readonly TimeSpan DuplicateCheckDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>Runs the work on the calling thread.</summary>
    public static readonly Func<Action, Task> RunInline = action =>
    {
        action();
        return Task.CompletedTask;
    };

    /// <summary>Extensions that mean the name already carries a media extension.</summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mkv", "webm", "mov", "m4v", "avi", "3gp",
        "m4a", "mp3", "opus", "ogg", "oga", "wav", "flac", "aac",
    };

    private readonly IDownloadsServices _services;
    private readonly NewDownloadRequest _request;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<Action, Task> _background;

    private CancellationTokenSource? _probeCts;
    private CancellationTokenSource? _debounceCts;
    private CancellationTokenSource? _duplicateCts;
    private string? _uniqueName;

    private string _url;
    private string _fileName;
    private bool _nameTouched;

    private ProbeState _probeState = ProbeState.None;
    private string? _probeError;
    private ProbeResult? _probe;
    private string? _probedUrl;
    private long _totalBytes;
    private bool? _resume;
    private bool _isHtml;
    private string? _probingUrl;
    private Exception? _lastProbeException;

    private IReadOnlyList<CategoryOption> _categories;
    private CategoryOption? _selectedCategory;
    private bool _categoryTouched;
    private string _folder;
    private bool _folderTouched;
    private IReadOnlyList<string> _recentFolders;
    private bool _rememberPath;
    private string _description;
    private bool _isDuplicate;
    private bool? _overwriteChoice;
    private IReadOnlyList<QueueOption> _queues;
    private FileInfoResult? _result;

    /// <summary>How the sheet asks questions: prompts for a folder or category name.</summary>
    /// <remarks>A no-op until the owning sheet wires it up; tests set it to drive folders and categories.</remarks>
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    public FileInfoViewModel(
        IDownloadsServices services,
        NewDownloadRequest request,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<Action, Task>? background = null)
    {
        _services = services;
        _request = request;
        _delay = delay ?? Task.Delay;
        _background = background ?? (action => Task.Run(action));

        // A password in the address is shown masked while the dialog is up.
        _url = DownloadUrl.MaskPassword(request.Url);
        _totalBytes = request.KnownSize is > 0 ? request.KnownSize.Value : -1;
        _description = request.Description ?? "";

        _fileName = InitialName(request);
        _nameTouched = !string.IsNullOrWhiteSpace(request.FileName);

        _categories = DownloadOptions.Categories(services);
        _queues = DownloadOptions.Queues(services);

        var initialCategory = request.Category is { } given && _categories.Any(c => c.Key == given)
            ? given
            : request.Kind == DownloadKind.Media ? MediaCategory(request.Media) : SafeResolveCategory(_fileName);
        _selectedCategory = _categories.FirstOrDefault(c => c.Key == initialCategory) ?? _categories.FirstOrDefault();
        _categoryTouched = request.Category is not null;

        _folderTouched = !string.IsNullOrWhiteSpace(request.SaveDirectory);
        _folder = _folderTouched ? request.SaveDirectory!.Trim() : DefaultFolder(_selectedCategory?.Key);
        _rememberPath = services.Settings.Save.RememberLastFolder;
        _recentFolders = DownloadOptions.SettingsFolders(services, 10);
        RecentFoldersTask = LoadRecentFoldersAsync();

        if (request.Kind == DownloadKind.Media)
        {
            _resume = true; // media is not probed
        }

        StartCommand = new RelayCommand(() => Accept(FileInfoAction.StartNow, _request.QueueId), () => CanAccept);
        DownloadLaterCommand = new RelayCommand(
            p => Accept(FileInfoAction.DownloadLater, LaterQueue(p)), _ => CanAccept);
        CancelCommand = new RelayCommand(() => Interaction.Close(false));
        BrowseCommand = new RelayCommand(Browse);
        AddCategoryCommand = new RelayCommand(AddCategory);
        ChangeNameCommand = new RelayCommand(() => FocusNameRequested?.Invoke(this, EventArgs.Empty));
        OverwriteCommand = new RelayCommand(() => SetOverwriteChoice(true), () => IsDuplicate);
        KeepBothCommand = new RelayCommand(() => SetOverwriteChoice(false), () => IsDuplicate);
        RetryProbeCommand = new RelayCommand(() => StartProbe());
        FindVideosCommand = new RelayCommand(FindVideos, () => IsHtmlPage);

        UpdateDuplicate(immediate: true);
    }

    public RelayCommand StartCommand { get; }
    public RelayCommand DownloadLaterCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public RelayCommand AddCategoryCommand { get; }
    public RelayCommand ChangeNameCommand { get; }
    public RelayCommand OverwriteCommand { get; }
    public RelayCommand KeepBothCommand { get; }

    /// <summary>Focus moved to the name field - the sheet must know; the model has no view.</summary>
    public event EventHandler? FocusNameRequested;

    /// <summary>
    /// Loading the recently used folders in the background, so the sheet is not kept from
    /// opening. The list shown first is the settings' own.
    /// </summary>
    public Task RecentFoldersTask { get; }

    public RelayCommand RetryProbeCommand { get; }

    /// <summary>Leave this sheet to extract the videos out of an HTML page.</summary>
    public RelayCommand FindVideosCommand { get; }

    /// <summary>The media picker takes over from this sheet.</summary>
    public bool MediaPickerRequested { get; private set; }

    /// <summary>The choice, read once the sheet has gone.</summary>
    public FileInfoResult Result => _result ?? new FileInfoResult(FileInfoAction.Cancel, _request, false);

    /// <summary>Whether the request is a media download, which is not probed.</summary>
    public bool IsMedia => _request.Kind == DownloadKind.Media;

    public ProbeState ProbeState
    {
        get => _probeState;
        private set
        {
            if (Set(ref _probeState, value))
            {
                Raise(nameof(IsProbing), nameof(SizeLine), nameof(HasProbeError));
            }
        }
    }

    public bool IsProbing => ProbeState == ProbeState.Probing;
    public string? ProbeError => _probeError;
    public bool HasProbeError => ProbeState == ProbeState.Failed && _probeError is not null;

    /// <summary>Size and the resume answer, on one delimited line.</summary>
    public string SizeLine
    {
        get
        {
            if (IsProbing)
            {
                return Loc.Get("S.FileInfo.Probing");
            }
            var size = _totalBytes > 0 ? Format.Bytes(_totalBytes) : Loc.Get("S.FileInfo.SizeUnknown");
            if (_resume is not { } resumable)
            {
                return _totalBytes > 0 ? Loc.Format("S.Dl.FileInfo.SizeOnly", size) : size;
            }
            return Loc.Format("S.Dl.FileInfo.SizeLine", size,
                Loc.Get(resumable ? "S.FileInfo.ResumeYes" : "S.FileInfo.ResumeNo"));
        }
    }

    public long TotalBytes => _totalBytes;
    public bool? ResumeSupported => _resume;

    /// <summary>The probe found the address to be an HTML page.</summary>
    public bool IsHtmlPage
    {
        get => _isHtml;
        private set
        {
            if (Set(ref _isHtml, value))
            {
                FindVideosCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>HEAD the address, as a task the caller may await.</summary>
    public Task StartProbe()
    {
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        _probeCts = null;

        if (IsMedia || IsDisposed || !DownloadUrl.TryNormalize(EffectiveUrl, out var uri))
        {
            if (ProbeState == ProbeState.Probing)
            {
                ProbeState = ProbeState.None;
            }
            return ProbeTask = Task.CompletedTask;
        }

        var cts = new CancellationTokenSource();
        _probeCts = cts;
        _probingUrl = uri.OriginalString;
        return ProbeTask = ProbeAsync(uri, cts.Token);
    }

    /// <summary>The probe in flight, for tests.</summary>
    public Task ProbeTask { get; private set; } = Task.CompletedTask;

    private async Task ProbeAsync(Uri uri, CancellationToken ct)
    {
        _probeError = null;
        IsHtmlPage = false;
        ProbeState = ProbeState.Probing;

        // The probe carries the request's own referrer, cookies and headers, with the
        // current address in place of the original one.
        var probeRequest = CopyRequest();
        probeRequest.Url = uri.OriginalString;

        try
        {
            var probe = await _services.ProbeAsync(probeRequest, ct);
            if (ct.IsCancellationRequested || !IsCurrentAddress(uri))
            {
                return;
            }

            _probe = probe;
            _probedUrl = uri.OriginalString;
            if (probe.TotalBytes > 0)
            {
                _totalBytes = probe.TotalBytes;
            }
            _resume = probe.AcceptRanges;
            IsHtmlPage = probe.IsHtml;

            // The server's name stands only until the user has typed one of their own.
            if (!_nameTouched)
            {
                SetFileNameFromSource(ServerName(probe, _fileName));
            }

            ProbeState = ProbeState.Ready;
            Raise(nameof(TotalBytes), nameof(ResumeSupported), nameof(SizeLine));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Replaced by another address; a probe nobody asked for says nothing.
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested || !IsCurrentAddress(uri))
            {
                return;
            }

            // Only the exception type is logged; the URL itself never is.
            Log.Info("File Info probe failed: " + ex.GetType().Name);

            // A page that refuses HEAD must not be probed again by committing the same
            // address: whatever is known about it is what this sheet starts with.
            _probedUrl = uri.OriginalString;
            _lastProbeException = ex;
            _probeError = ProbeErrorText(ex);
            Raise(nameof(ProbeError));
            ProbeState = ProbeState.Failed;
        }
    }

    /// <summary>The URL field's value - what the user typed.</summary>
    /// <remarks>
    /// The field shows a password masked. <see cref="EffectiveUrl"/> restores the password
    /// the mask stands for, and every consumer of the address - the file name, the probe,
    /// the accepted request - reads that unmasked value.
    /// </remarks>
    public string Url
    {
        get => _url;
        set
        {
            if (!Set(ref _url, value ?? ""))
            {
                return;
            }

            Raise(nameof(UrlError), nameof(HasUrlError));
            RefreshCommands();

            var valid = DownloadUrl.TryNormalize(EffectiveUrl, out var uri);
            if (!valid)
            {
                // Whatever the old address was about does not apply; don't probe it again.
                CancelProbe();
            }
            // What the probe found belongs to the probed address only.
            if (!valid || uri!.OriginalString != _probedUrl)
            {
                ForgetProbeFacts(valid ? uri : null);
            }

            // The name suggestion follows the address until the user has typed their own.
            if (!_nameTouched && valid)
            {
                var fromUrl = DownloadFileNames.FromUrl(uri!);
                if (fromUrl is { Length: > 0 })
                {
                    SetFileNameFromSource(fromUrl);
                }
            }

            ScheduleReprobe();
        }
    }

    /// <summary>The real address: the password back in place where the field shows it masked.</summary>
    private string EffectiveUrl => DownloadUrl.UnmaskPassword(_url, _request.Url);

    /// <summary>
    /// Drops what came from the previous address. When the address is the original one again,
    /// the size the request came with stands.
    /// </summary>
    private void ForgetProbeFacts(Uri? current)
    {
        var known = current is not null
                    && DownloadUrl.TryNormalize(_request.Url, out var original)
                    && original.OriginalString == current.OriginalString
            ? _request.KnownSize is > 0 ? _request.KnownSize.Value : -1
            : -1;
        var resume = IsMedia ? true : (bool?)null;
        if (_probe is null && _probedUrl is null && _totalBytes == known
            && _resume == resume && !IsHtmlPage && ProbeState != ProbeState.Failed)
        {
            return;
        }

        _probe = null;
        _probedUrl = null;
        _probeError = null;
        _lastProbeException = null;
        _totalBytes = known;
        _resume = resume;
        IsHtmlPage = false;
        if (ProbeState != ProbeState.Probing)
        {
            ProbeState = ProbeState.None;
        }
        Raise(nameof(TotalBytes), nameof(ResumeSupported), nameof(SizeLine), nameof(ProbeError), nameof(HasProbeError));
    }

    public string? UrlError => DownloadUrl.IsValid(EffectiveUrl) ? null : Loc.Get("S.AddUrl.Invalid");
    public bool HasUrlError => UrlError is not null;

    /// <summary>The URL field lost focus: probe now rather than after the debounce.</summary>
    public bool CommitUrl()
    {
        _debounceCts?.Cancel();
        if (!DownloadUrl.TryNormalize(EffectiveUrl, out var uri)
            || uri.OriginalString == _probedUrl
            || (IsProbing && uri.OriginalString == _probingUrl))
        {
            return false;
        }
        StartProbe();
        return true;
    }

    private bool IsCurrentAddress(Uri probed) =>
        DownloadUrl.TryNormalize(EffectiveUrl, out var current) && current.OriginalString == probed.OriginalString;

    private void CancelProbe()
    {
        _probeCts?.Cancel();
        if (ProbeState == ProbeState.Probing)
        {
            ProbeState = ProbeState.None;
        }
    }

    private void ScheduleReprobe()
    {
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _debounceCts = null;

        if (IsMedia || !DownloadUrl.TryNormalize(EffectiveUrl, out _))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _debounceCts = cts;
        _ = DebounceAsync(cts.Token);
    }

    private async Task DebounceAsync(CancellationToken ct)
    {
        try
        {
            await _delay(ReprobeDelay, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (ct.IsCancellationRequested || IsDisposed)
        {
            return;
        }
        if (DownloadUrl.TryNormalize(EffectiveUrl, out var uri) && uri.OriginalString != _probedUrl)
        {
            await StartProbe();
        }
    }

    /// <summary>Name of the file to save.</summary>
    public string FileName
    {
        get => _fileName;
        set
        {
            if (Set(ref _fileName, value ?? ""))
            {
                _nameTouched = true;
                OnNameChanged();
            }
        }
    }

    /// <summary>Why the accepted name is unusable, or null when it will do.</summary>
    public string? FileNameError
    {
        get
        {
            var name = FileName.Trim();
            if (string.IsNullOrWhiteSpace(FileName))
            {
                return Loc.Get("S.Dl.FileInfo.NameRequired");
            }
            return DownloadFileNames.IsValidFileName(name) ? null : Loc.Get("S.Dialog.InvalidName");
        }
    }

    public bool HasFileNameError => FileNameError is not null;

    /// <summary>The name the address suggested, applied without counting as the user's choice.</summary>
    private void SetFileNameFromSource(string name)
    {
        if (Set(ref _fileName, name))
        {
            OnNameChanged();
        }
    }

    private void OnNameChanged()
    {
        Raise(nameof(FileNameError), nameof(HasFileNameError));

        // Follow the name while the user has not picked a category: the category the name
        // maps to is selected, and the folder follows the category.
        if (!_categoryTouched && !IsMedia && DownloadFileNames.IsValidFileName(FileName.Trim()))
        {
            var key = SafeResolveCategory(FileName.Trim());
            if (_categories.FirstOrDefault(c => c.Key == key) is { } byName && byName != _selectedCategory)
            {
                ApplyCategory(byName);
            }
        }

        UpdateDuplicate();
        RefreshCommands();
    }

    public IReadOnlyList<CategoryOption> Categories
    {
        get => _categories;
        private set => Set(ref _categories, value);
    }

    public CategoryOption? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (value is null || value == _selectedCategory)
            {
                return;
            }
            _categoryTouched = true;
            ApplyCategory(value);
        }
    }

    /// <summary>Choosing a category moves the folder only while the user has not picked one.</summary>
    private void ApplyCategory(CategoryOption category)
    {
        _selectedCategory = category;
        Raise(nameof(SelectedCategory), nameof(RememberPathText));

        if (!_folderTouched)
        {
            SetFolder(DefaultFolder(category.Key), touched: false);
        }
    }

    /// <summary>The folder the file will be saved in.</summary>
    public string Folder
    {
        get => _folder;
        set => SetFolder(value ?? "", touched: true);
    }

    private void SetFolder(string folder, bool touched)
    {
        if (touched)
        {
            _folderTouched = true;
        }
        if (!Set(ref _folder, folder))
        {
            return;
        }
        Raise(nameof(FolderError), nameof(HasFolderError));
        UpdateDuplicate();
        RefreshCommands();
    }

    /// <summary>Why the chosen folder is unusable, or null when it will do.</summary>
    public string? FolderError => IsValidFolder(Folder) ? null : Loc.Get("S.Dl.FileInfo.InvalidFolder");
    public bool HasFolderError => FolderError is not null;

    public IReadOnlyList<string> RecentFolders => _recentFolders;

    /// <summary>Whether a manually chosen folder becomes this category's default.</summary>
    public bool RememberPath
    {
        get => _rememberPath;
        set => Set(ref _rememberPath, value);
    }

    public string RememberPathText => Loc.Format("S.FileInfo.RememberPath", _selectedCategory?.Name ?? Loc.Get("S.Category.General"));

    /// <summary>A note about the download, saved with it unless it is blank.</summary>
    public string Description
    {
        get => _description;
        set => Set(ref _description, value ?? "");
    }

    /// <summary>The queues a download can be sent to.</summary>
    public IReadOnlyList<QueueOption> Queues => _queues;

    public bool IsDuplicate
    {
        get => _isDuplicate;
        private set
        {
            if (!Set(ref _isDuplicate, value))
            {
                return;
            }
            OverwriteCommand.RaiseCanExecuteChanged();
            KeepBothCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Whether to overwrite, settling the duplicate-name question.</summary>
    public bool Overwrite => _overwriteChoice ?? false;

    private void SetOverwriteChoice(bool overwrite)
    {
        if (_overwriteChoice == overwrite)
        {
            return;
        }
        _overwriteChoice = overwrite;
        Raise(nameof(Overwrite), nameof(DuplicateMessage), nameof(DuplicateNewName), nameof(WillOverwrite));
    }

    /// <summary>The file already exists and nobody picked overwriting or a new name: follow the setting.</summary>
    public bool WillOverwrite => IsDuplicate ? _overwriteChoice ?? _services.Settings.Save.OnDuplicate == DuplicateAction.Overwrite : false;

    public string DuplicateTitle => Loc.Get("S.Dl.FileInfo.Exists");

    /// <summary>What the radio buttons say the clash will become.</summary>
    public string DuplicateMessage => Loc.Get(WillOverwrite ? "S.Dl.FileInfo.WillReplace" : "S.Dl.FileInfo.WillSaveAs");

    /// <summary>The name the "Save with a different name" option leaves the file with.</summary>
    public string? DuplicateNewName => WillOverwrite ? null : _uniqueName ?? FileName.Trim();

    private void UpdateDuplicate(bool immediate = false)
    {
        _duplicateCts?.Cancel();
        _duplicateCts = null;
        _overwriteChoice = null;

        var name = FileName.Trim();
        var folder = Folder.Trim();
        if (name.Length == 0 || !DownloadFileNames.IsValidFileName(name) || !IsValidFolder(folder))
        {
            ApplyDuplicate(exists: false, uniqueName: null);
            DuplicateTask = Task.CompletedTask;
            return;
        }

        var cts = new CancellationTokenSource();
        _duplicateCts = cts;
        DuplicateTask = CheckDuplicateAsync(folder, name, immediate, cts.Token);
    }

    public Task DuplicateTask { get; private set; } = Task.CompletedTask;

    private async Task CheckDuplicateAsync(string folder, string name, bool immediate, CancellationToken ct)
    {
        try
        {
            if (!immediate)
            {
                await _delay(DuplicateCheckDelay, ct);
            }
            if (ct.IsCancellationRequested)
            {
                return;
            }

            var exists = false;
            string? unique = null;
            await _background(() =>
            {
                exists = SafeTargetExists(folder, name);
                if (exists)
                {
                    unique = SafeUniqueName(folder, name);
                }
            });
            if (ct.IsCancellationRequested || IsDisposed)
            {
                return;
            }
            ApplyDuplicate(exists, unique);
        }
        catch (OperationCanceledException)
        {
            // Superseded: the newer check is the one that ends.
        }
    }

    private void ApplyDuplicate(bool exists, string? uniqueName)
    {
        var before = IsDuplicate;
        _uniqueName = uniqueName;
        IsDuplicate = exists;
        if (!exists)
        {
            _overwriteChoice = null;
        }

        if (exists || before)
        {
            Raise(nameof(DuplicateTitle), nameof(DuplicateMessage), nameof(DuplicateNewName), nameof(Overwrite), nameof(WillOverwrite));
        }
    }

    /// <summary>A free name next to the existing one; the name itself when none can be made.</summary>
    private string SafeUniqueName(string folder, string name)
    {
        try
        {
            return _services.MakeUniqueFileName(folder, name);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return name;
        }
    }

    public bool CanAccept => !HasUrlError && !HasFileNameError && !HasFolderError;

    private void RefreshCommands()
    {
        StartCommand.RaiseCanExecuteChanged();
        DownloadLaterCommand.RaiseCanExecuteChanged();
    }

    private string? LaterQueue(object? parameter) => parameter switch
    {
        // An empty string is the Main queue.
        string id => id.Length > 0 ? id : null,

        QueueOption queue => queue.Id,

        _ => _queues.FirstOrDefault(q => q.IsMain)?.Id ?? _queues.FirstOrDefault()?.Id,
    };

    /// <summary>Accepts the dialog: builds the result the caller starts from.</summary>
    public bool Accept(FileInfoAction action, string? queueId)
    {
        if (!CanAccept)
        {
            return false;
        }

        var request = CopyRequest();
        DownloadUrl.TryNormalize(EffectiveUrl, out var uri);
        request.Url = uri!.OriginalString;

        // A confirmed name, folder and category stay the user's, even if the address later
        // turns out to be a different kind of file.
        var nameIsFinal = IsNameFinal(request.Url);
        if (nameIsFinal)
        {
            request.FileName = IsMedia ? MediaFileName(FileName.Trim(), _request.Media) : FileName.Trim();
        }
        if (nameIsFinal || _categoryTouched)
        {
            request.Category = _selectedCategory?.Key ?? request.Category;
        }
        if (nameIsFinal || _folderTouched)
        {
            request.SaveDirectory = Folder.Trim();
        }
        request.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();

        // A probe of the old address says nothing about the new one: its size and type only
        // carry over while they still describe the URL being saved.
        if (_probedUrl == request.Url)
        {
            if (_totalBytes > 0)
            {
                request.KnownSize = _totalBytes;
            }
            if (_probe?.ContentType is { } knownType)
            {
                request.ContentType = knownType;
            }
        }
        else if (!(DownloadUrl.TryNormalize(_request.Url, out var original) && original.OriginalString == request.Url))
        {
            // The original address keeps the facts it came with; any other address starts fresh.
            request.KnownSize = null;
            request.ContentType = null;
        }
        request.QueueId = queueId;

        if (RememberPath && _folderTouched)
        {
            RememberFolder(_selectedCategory?.Key, Folder.Trim());
        }

        _result = new FileInfoResult(action, request, WillOverwrite);
        _probeCts?.Cancel();
        Interaction.Close(true);
        return true;
    }

    /// <summary>Whether the shown name is settled for the address being accepted.</summary>
    private bool IsNameFinal(string acceptedUrl) =>
        _nameTouched || Overwrite || (!IsMedia && ProbeState == ProbeState.Ready && _probedUrl == acceptedUrl);

    /// <summary>The media name with the format's extension, unless it already ends in a media one.</summary>
    internal static string MediaFileName(string name, MediaRequest? media)
    {
        if (media is null)
        {
            return name;
        }
        var extension = Path.GetExtension(name).TrimStart('.');
        return extension.Length > 0 && MediaExtensions.Contains(extension)
            ? name
            : name + "." + MediaFileNames.ExtensionFor(media);
    }

    /// <summary>Stores the folder as the category's folder, or as the default folder.</summary>
    private void RememberFolder(string? categoryKey, string folder)
    {
        var settings = _services.Settings;
        var category = settings.Categories.FirstOrDefault(c => c.Key == categoryKey);
        var changed = false;
        if (settings.Save.UseCategoryFolders && category is not null)
        {
            if (!SameFolder(category.Folder, folder))
            {
                category.Folder = folder;
                changed = true;
            }
        }
        else if (!SameFolder(settings.Save.DefaultFolder, folder))
        {
            settings.Save.DefaultFolder = folder;
            changed = true;
        }

        if (changed)
        {
            _services.SaveSettings();
        }
    }

    private void Browse()
    {
        var picked = Interaction.PickFolder(IsValidFolder(Folder) ? Folder.Trim() : null);
        if (!string.IsNullOrWhiteSpace(picked))
        {
            Folder = picked;
        }
    }

    private void AddCategory()
    {
        var created = Interaction.CreateCategory(DownloadFileNames.GetExtension(FileName.Trim()));
        if (created is null)
        {
            return;
        }

        Categories = DownloadOptions.Categories(_services);
        if (Categories.FirstOrDefault(c => c.Key == created.Key) is { } option)
        {
            _categoryTouched = true;
            _folderTouched = false;
            ApplyCategory(option);
        }
    }

    private NewDownloadRequest CopyRequest() => new()
    {
        Url = _request.Url,
        Kind = _request.Kind,
        Referrer = _request.Referrer,
        UserAgent = _request.UserAgent,
        Cookies = _request.Cookies,
        Headers = _request.Headers is null
            ? null
            : new Dictionary<string, string>(_request.Headers, StringComparer.OrdinalIgnoreCase),
        FileName = _request.FileName,
        SaveDirectory = _request.SaveDirectory,
        Category = _request.Category,
        Description = _request.Description,
        KnownSize = _request.KnownSize,
        ContentType = _request.ContentType,
        Connections = _request.Connections,
        QueueId = _request.QueueId,
        Media = _request.Media,
        ExpectedChecksum = _request.ExpectedChecksum,
        Source = _request.Source,
    };

    private static string InitialName(NewDownloadRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.FileName))
        {
            return request.FileName.Trim();
        }
        if (request.Kind == DownloadKind.Media && request.Media is { } media
            && !string.IsNullOrWhiteSpace(media.Title ?? media.MediaId))
        {
            return MediaFileNames.Build(media, null);
        }
        return DownloadUrl.TryNormalize(request.Url, out var uri) ? DownloadFileNames.FromUrl(uri) ?? "" : "";
    }

    private static string ServerName(ProbeResult probe, string current)
    {
        var name = !string.IsNullOrWhiteSpace(probe.FileName)
            ? FileNameHelper.Sanitize(probe.FileName, 200, "download")
            : current.Trim();
        return name.Length == 0 ? current : DownloadFileNames.EnsureExtension(name, probe.ContentType);
    }

    private static string MediaCategory(MediaRequest? media) => media?.AudioOnly == true ? "Music" : "Video";

    private string DefaultFolder(string? categoryKey)
    {
        if (IsMedia && _services.Settings.Media.Folder is { } mediaFolder && !string.IsNullOrWhiteSpace(mediaFolder))
        {
            return mediaFolder.Trim();
        }
        return CategoryFolder(categoryKey);
    }

    private async Task LoadRecentFoldersAsync()
    {
        try
        {
            var folders = await DownloadOptions.RecentFoldersAsync(_services, _background, 10);
            if (IsDisposed)
            {
                return;
            }
            _recentFolders = folders;
            Raise(nameof(RecentFolders));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Log.Warn("The recent folders could not be read", ex);
        }
    }

    private string SafeResolveCategory(string fileName)
    {
        try
        {
            return _services.ResolveCategory(fileName);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return "General";
        }
    }

    private string CategoryFolder(string? key)
    {
        try
        {
            return _services.ResolveSaveDirectory(key ?? "General");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return _services.Settings.Save.DefaultFolder;
        }
    }

    private bool SafeTargetExists(string folder, string name)
    {
        try
        {
            return _services.TargetExists(folder, name);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>A folder is usable when it is a fully qualified path without invalid characters.</summary>
    internal static bool IsValidFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        var trimmed = folder.Trim();
        if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }
        try
        {
            return Path.IsPathFullyQualified(trimmed);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool SameFolder(string? a, string? b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator((a ?? "").Trim()),
            Path.TrimEndingDirectorySeparator((b ?? "").Trim()),
            StringComparison.OrdinalIgnoreCase);

    private void FindVideos()
    {
        MediaPickerRequested = true;
        _probeCts?.Cancel();
        Interaction.Close(false);
    }

    /// <summary>The request as it stands, with the address the field holds.</summary>
    public NewDownloadRequest CurrentRequest
    {
        get
        {
            var request = CopyRequest();
            if (DownloadUrl.TryNormalize(EffectiveUrl, out var uri))
            {
                request.Url = uri.OriginalString;
            }
            return request;
        }
    }

    protected override void OnLanguageChanged()
    {
        var selected = _selectedCategory?.Key;
        _categories = DownloadOptions.Categories(_services);
        _selectedCategory = _categories.FirstOrDefault(c => c.Key == selected) ?? _categories.FirstOrDefault();
        _queues = DownloadOptions.Queues(_services);
        if (_probeState == ProbeState.Failed && _probeError is not null && _lastProbeException is not null)
        {
            _probeError = ProbeErrorText(_lastProbeException);
        }
        base.OnLanguageChanged();
    }

    private static string ProbeErrorText(Exception ex) =>
        ex is DownloadException { Kind: DownloadErrorKind.Forbidden }
            ? Loc.Get("S.Dl.FileInfo.ProbeForbidden")
            : DownloadText.Error(ex);

    protected override void OnDisposed()
    {
        _duplicateCts?.Cancel();
        _duplicateCts = null;
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        _probeCts = null;
        _debounceCts = null;
    }
}
