/*
 * Makes every command of the main window's menus, toolbar, tray and drop target, and carries out
 * their work against the download manager, the queue service and the shell. CreateCommands builds
 * each command once, pairing a handler here with a CanExecute check that reads the selection, the
 * rows, the selected download or queue state whenever WPF asks. The command properties stay null
 * until CreateCommands has run, so the constructor calls it before anything binds to them.
 * Expected failures from the services and the shell are logged as warnings by Try and Shell and
 * not thrown, and a failed async command is logged as an error. Questions and notices go through
 * Ask and Tell, with their text taken from localization keys.
 */
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>The commands of the main window's menus and toolbar, the tray and the drop target.</summary>
public sealed partial class MainViewModel
{
    /* Download menu */
    public ICommand AddUrlCommand { get; private set; } = null!;
    public ICommand AddUrlsCommand { get; private set; } = null!;
    public ICommand PasteUrlsCommand { get; private set; } = null!;
    public ICommand ResumeCommand { get; private set; } = null!;
    public ICommand StopCommand { get; private set; } = null!;
    public ICommand StopAllCommand { get; private set; } = null!;
    public ICommand ResumeAllCommand { get; private set; } = null!;
    public ICommand ToggleStartPauseCommand { get; private set; } = null!;
    public ICommand DeleteCommand { get; private set; } = null!;
    public ICommand DeleteCompletedCommand { get; private set; } = null!;
    public ICommand RedownloadCommand { get; private set; } = null!;
    public ICommand RefreshAddressCommand { get; private set; } = null!;
    public ICommand MoveRenameCommand { get; private set; } = null!;
    public ICommand PropertiesCommand { get; private set; } = null!;
    public ICommand SetSpeedLimitCommand { get; private set; } = null!;
    public ICommand ActivateCommand { get; private set; } = null!;

    /* File */
    public ICommand OpenCommand { get; private set; } = null!;
    public ICommand OpenWithCommand { get; private set; } = null!;
    public ICommand OpenFolderCommand { get; private set; } = null!;
    public ICommand CopyAddressCommand { get; private set; } = null!;
    public ICommand ImportTextCommand { get; private set; } = null!;
    public ICommand ExportTextCommand { get; private set; } = null!;
    public ICommand ImportExternalDownloadsCommand { get; private set; } = null!;
    public ICommand ExitCommand { get; private set; } = null!;

    /* Queues and tasks */
    public ICommand StartQueueCommand { get; private set; } = null!;
    public ICommand StopQueueCommand { get; private set; } = null!;
    public ICommand AddToQueueCommand { get; private set; } = null!;
    public ICommand RemoveFromQueueCommand { get; private set; } = null!;
    public ICommand SchedulerCommand { get; private set; } = null!;
    public ICommand OptionsCommand { get; private set; } = null!;
    public ICommand SpeedLimiterSettingsCommand { get; private set; } = null!;

    /* Tools */
    public ICommand GrabberCommand { get; private set; } = null!;
    public ICommand DownloadVideoCommand { get; private set; } = null!;
    public ICommand BatchDownloadCommand { get; private set; } = null!;
    public ICommand BatchFromClipboardCommand { get; private set; } = null!;
    public ICommand ShowDropTargetCommand { get; private set; } = null!;

    /* List and view */
    public ICommand SortCommand { get; private set; } = null!;
    public ICommand ClearSearchCommand { get; private set; } = null!;
    public ICommand SetThemeCommand { get; private set; } = null!;
    public ICommand SetLanguageCommand { get; private set; } = null!;

    /* Help */
    public ICommand HelpCommand { get; private set; } = null!;
    public ICommand KeyboardShortcutsCommand { get; private set; } = null!;
    public ICommand CheckUpdatesCommand { get; private set; } = null!;
    public ICommand ExtensionHelpCommand { get; private set; } = null!;
    public ICommand EnterLicenseCommand { get; private set; } = null!;
    public ICommand BuyCommand { get; private set; } = null!;
    public ICommand AboutCommand { get; private set; } = null!;

    /// <summary>
    /// Reads _services.Downloads on each use, so every command reaches the same manager the rows
    /// listen to.
    /// </summary>
    private IDownloadManager DownloadManager => _services.Downloads;

    /// <summary>
    /// The CanExecute lambdas capture fields, not values, so each requery sees the selection, rows
    /// and queue state as they are at that moment.
    /// </summary>
    private void CreateCommands()
    {
        AddUrlCommand = Async(p => AddUrlAsync(p as string));
        AddUrlsCommand = Async(p => AddUrlsAsync(p as IEnumerable<string> ?? []));
        PasteUrlsCommand = Async(_ => PasteUrlsAsync());
        // Start is called only for selected rows that can start. Each one goes through Try, so one
        // failing download does not stop the rest.
        ResumeCommand = new RelayCommand(() => ForSelection(r => r.CanStart, DownloadManager.Start), () => _selection.Any(r => r.CanStart));
        StopCommand = new RelayCommand(() => ForSelection(r => r.CanStop, DownloadManager.Pause), () => _selection.Any(r => r.CanStop));
        StopAllCommand = new RelayCommand(() => Try(DownloadManager.PauseAll, "Stopping every download"), () => _rows.Any(r => r.CanStop));
        ResumeAllCommand = new RelayCommand(() => Try(DownloadManager.StartAll, "Resuming every download"), () => _rows.Any(r => r.CanStart));
        // Decides per row: a row that can stop is paused, any other applicable row is started. A
        // mixed selection therefore flips each row the other way.
        ToggleStartPauseCommand = new RelayCommand(() => ForSelection(r => r.CanStop || r.CanStart,
            id => { if (_byId[id].CanStop) DownloadManager.Pause(id); else DownloadManager.Start(id); }), () => _selection.Count > 0);
        DeleteCommand = new RelayCommand(DeleteSelected, () => _selection.Count > 0);
        DeleteCompletedCommand = new RelayCommand(DeleteCompleted, () => _rows.Any(r => r.Status == DownloadStatus.Completed));
        RedownloadCommand = new RelayCommand(RedownloadSelected, () => _selection.Count > 0);
        // Offered only for exactly one unfinished download that is not of the media kind.
        RefreshAddressCommand = new RelayCommand(() => _shell.ShowRefreshAddress(_selection[0].Id),
            () => _selection.Count == 1 && _selection[0].Status != DownloadStatus.Completed && _selection[0].Item.Kind != DownloadKind.Media);
        MoveRenameCommand = new RelayCommand(() => _shell.ShowMoveRename(_selection[0].Id), () => _selection.Count == 1);
        PropertiesCommand = new RelayCommand(() => _shell.ShowProperties(_selection[0].Id), () => _selection.Count == 1);
        // This overload takes the command parameter, so a menu preset can pass the limit itself
        // (see SetSpeedLimit).
        SetSpeedLimitCommand = new RelayCommand(SetSpeedLimit, _ => _selection.Count > 0);
        // A double-clicked row arrives as the parameter; without one, the selected download is
        // used, and Activate ignores null.
        ActivateCommand = new RelayCommand(p => Activate((p as DownloadRowViewModel) ?? _selectedDownload));

        // The `!` holds because CanExecute is true only when a selected download exists and is
        // completed.
        OpenCommand = new RelayCommand(() => Open(_selectedDownload!), () => _selectedDownload?.Status == DownloadStatus.Completed);
        // Unlike Open, this also requires the file to exist: Open has its own missing-file
        // question, and Open with has none.
        OpenWithCommand = new RelayCommand(() => Shell("Open with", () => _shell.OpenWith(_selectedDownload!.Item.FullPath)),
            () => _selectedDownload is { Status: DownloadStatus.Completed } row && _shell.FileExists(row.Item.FullPath));
        OpenFolderCommand = new RelayCommand(() => OpenFolder(_selectedDownload!), () => _selectedDownload is not null);
        CopyAddressCommand = new RelayCommand(() => _shell.SetClipboardText(string.Join(Environment.NewLine, _selection.Select(r => r.Url))),
            () => _selection.Count > 0);
        ImportTextCommand = Async(_ => ImportTextAsync());
        ExportTextCommand = Async(_ => ExportTextAsync(), _ => _rows.Count > 0);
        ImportExternalDownloadsCommand = Async(_ => ImportExternalAsync());
        ExitCommand = new RelayCommand(() => { if (ConfirmExit()) _shell.Exit(); });

        // The queue comes from the parameter, then the queue selected in the tree, then the main
        // queue. With no named queue the command is always enabled; with one, only while that
        // queue is stopped.
        StartQueueCommand = new RelayCommand(p => StartQueue(QueueIdOf(p) ?? SelectedQueueId ?? QueueDefinition.MainQueueId),
            p => QueueIdOf(p) is not { } id || !_services.Queues.IsRunning(id));
        // A named queue can be stopped while it runs. With no name, the command is enabled if any
        // queue runs, and it stops them all.
        StopQueueCommand = new RelayCommand(p => StopQueues(QueueIdOf(p)), p => QueueIdOf(p) is { } id
            ? _services.Queues.IsRunning(id)
            : _queues.Any(q => q.IsRunning));
        // CanExecute guarantees the parameter names a queue, so MoveToQueue never gets a null
        // queue here.
        AddToQueueCommand = new RelayCommand(p => ForSelection(_ => true, id => DownloadManager.MoveToQueue(id, QueueIdOf(p))),
            p => QueueIdOf(p) is not null && _selection.Count > 0);
        // Moving to a null queue takes a download out of its queue. Rows in no queue are skipped.
        RemoveFromQueueCommand = new RelayCommand(() => ForSelection(r => r.QueueId is not null, id => DownloadManager.MoveToQueue(id, null)),
            () => _selection.Any(r => r.QueueId is not null));
        SchedulerCommand = new RelayCommand(p => _shell.ShowScheduler(QueueIdOf(p) ?? SelectedQueueId));
        OptionsCommand = new RelayCommand(p => _shell.ShowOptions(p as string));
        SpeedLimiterSettingsCommand = new RelayCommand(() => _shell.ShowOptions(OptionsPages.SpeedLimiter));

        // The grabber opens on the first address found on the clipboard, or on an empty page
        // address when there is none.
        GrabberCommand = new RelayCommand(() => _shell.ShowGrabber(new GrabberRequest
        {
            PageUrl = FirstClipboardUrl() ?? "",
            Links = [],
        }));
        DownloadVideoCommand = Async(_ => DownloadVideoAsync());
        BatchDownloadCommand = new RelayCommand(() => _shell.ShowBatch(""));
        BatchFromClipboardCommand = new RelayCommand(() => _shell.ShowBatch(_shell.GetClipboardText() ?? ""));
        ShowDropTargetCommand = new RelayCommand(_shell.ToggleDropTarget);

        // Only column names the row comparer knows enable the command, so Sort never stores an
        // unknown column.
        SortCommand = new RelayCommand(p => Sort(p as string), p => p is string column && DownloadRowComparer.Columns.Contains(column));
        // Goes through the SearchText setter, so the view refilters and the commands requery as
        // with typed input.
        ClearSearchCommand = new RelayCommand(() => SearchText = "", () => _searchText.Length > 0);
        SetThemeCommand = new RelayCommand(p => SetTheme(p as string));
        SetLanguageCommand = new RelayCommand(p => SetLanguage(p as string));

        HelpCommand = new RelayCommand(() => _shell.OpenUrl(ProductLinks.Help));
        KeyboardShortcutsCommand = new RelayCommand(_shell.ShowShortcuts);
        CheckUpdatesCommand = Async(_ => _shell.CheckForUpdatesAsync());
        ExtensionHelpCommand = new RelayCommand(_shell.ShowExtensionHelp);
        EnterLicenseCommand = new RelayCommand(_shell.ShowRegistration);
        BuyCommand = new RelayCommand(() => _shell.OpenUrl(ProductLinks.Buy));
        AboutCommand = new RelayCommand(_shell.ShowAbout);
    }

    /// <summary>
    /// Each async command logs its exception here instead of letting it escape the command.
    /// </summary>
    private AsyncRelayCommand Async(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) =>
        new(execute, ex => Log.Error("A main window command failed", ex), canExecute);

    // ------------------------------------------------------------------ adding

    private async Task AddUrlAsync(string? prefill)
    {
        // A cancelled dialog returns null and nothing is added.
        if (_shell.ShowAddUrl(prefill) is { } request)
            await _shell.AddDownloadAsync(request).ConfigureAwait(true);
    }

    /// <summary>Dropped or pasted addresses: one goes through the usual questions, several are added at once.</summary>
    private async Task AddUrlsAsync(IEnumerable<string> urls)
    {
        // Addresses are trimmed, blanks dropped and duplicates removed by exact ordinal match. For
        // example, [" a ", "a", ""] becomes ["a"], a single address, so it takes the one-download
        // path with its usual questions.
        var list = urls.Select(u => u?.Trim() ?? "").Where(u => u.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (list.Count == 1)
            await _shell.AddDownloadAsync(new NewDownloadRequest { Url = list[0] }).ConfigureAwait(true);
        else if (list.Count > 1)
            await _shell.AddDownloadsAsync(list.Select(u => new NewDownloadRequest { Url = u }).ToList(), null, true).ConfigureAwait(true);
    }

    private Task PasteUrlsAsync()
    {
        // With no address on the clipboard the user is told so, and a completed task is returned
        // so the command still finishes normally.
        var urls = UrlsIn(_shell.GetClipboardText() ?? "");
        if (urls.Count > 0) return AddUrlsAsync(urls);
        Tell("S.Main.Paste.Title", Loc.Get("S.Main.Paste.NoLinks"), MessageKind.Info);
        return Task.CompletedTask;
    }

    /// <summary>"Download video": the address the user gives goes down the media path, so its qualities are offered.</summary>
    private async Task DownloadVideoAsync()
    {
        // Prefilled with the first clipboard address. Kind is set after the dialog, so whatever
        // the dialog returns is forced onto the media path.
        if (_shell.ShowAddUrl(FirstClipboardUrl()) is not { } request) return;
        request.Kind = DownloadKind.Media;
        await _shell.AddDownloadAsync(request).ConfigureAwait(true);
    }

    private string? FirstClipboardUrl() => UrlsIn(_shell.GetClipboardText() ?? "").FirstOrDefault();

    /// <summary>
    /// Splitting on '\n' and trimming each line also strips the '\r' of Windows line ends.
    /// Duplicates are removed across all lines, not just within one.
    /// </summary>
    private static List<string> UrlsIn(string text) =>
        text.Split('\n').SelectMany(line => ClipboardUrlParser.Extract(line.Trim())).Distinct(StringComparer.Ordinal).ToList();

    // ------------------------------------------------------------------ the selection

    private void ForSelection(Func<DownloadRowViewModel, bool> applies, Action<Guid> action)
    {
        // ToArray runs the predicate on every selected row before any action, so an action that
        // changes a row's state, or the selection, does not change which rows are acted on.
        foreach (var row in _selection.Where(applies).ToArray())
            Try(() => action(row.Id), "A command on " + row.FileName);
    }

    /// <summary>
    /// Only these three exception types are swallowed and logged; any other exception still
    /// propagates to the caller.
    /// </summary>
    private static void Try(Action action, string what)
    {
        try { action(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ObjectDisposedException)
        {
            Log.Warn(what + " failed", ex);
        }
    }

    private void DeleteSelected()
    {
        // Taken before the dialog, so the rows deleted are the ones the question was about, even
        // if the selection changes meanwhile.
        var rows = _selection.ToArray();
        var deleteFiles = false;
        if (_services.Settings.Current.General.ConfirmDelete)
        {
            // The delete-files box appears only when a completed download is among the rows, and
            // its tick decides deleteFiles. Without the confirmation setting, no question is asked
            // and files are kept.
            var answer = Ask("S.Main.Delete.Title", OneOrMany(rows, "S.Main.Delete.One", "S.Main.Delete.Many"), MessageButtons.OkCancel,
                Loc.Get("S.Common.Delete"), rows.Any(r => r.Status == DownloadStatus.Completed) ? Loc.Get("S.Main.Delete.Files") : null);
            if (!answer.IsPositive) return;
            deleteFiles = answer.IsChecked;
        }
        foreach (var row in rows)
            Try(() => DownloadManager.Remove(row.Id, deleteFiles), "Deleting " + row.FileName);
    }

    private void DeleteCompleted()
    {
        // The count only fills the message; RemoveCompleted decides for itself which downloads it
        // removes.
        var count = _rows.Count(r => r.Status == DownloadStatus.Completed);
        if (_services.Settings.Current.General.ConfirmDelete
            && !Ask("S.Main.Delete.Title", Loc.Format("S.Main.DeleteCompleted.Message", count), MessageButtons.OkCancel,
                Loc.Get("S.Common.Delete")).IsPositive)
            return;
        Try(DownloadManager.RemoveCompleted, "Deleting the finished downloads");
    }

    private void RedownloadSelected()
    {
        var rows = _selection.ToArray();
        // Unlike deleting, this question is asked whatever the ConfirmDelete setting says.
        if (!Ask("S.Main.Redownload.Title", OneOrMany(rows, "S.Main.Redownload.One", "S.Main.Redownload.Many"), MessageButtons.YesNo).IsPositive)
            return;
        foreach (var row in rows)
            Try(() => DownloadManager.Redownload(row.Id), "Downloading " + row.FileName + " again");
    }

    /// <summary>
    /// With one row named "a.zip", the one-key text gets "a.zip"; with three rows, the many-key
    /// text gets 3.
    /// </summary>
    private static string OneOrMany(DownloadRowViewModel[] rows, string oneKey, string manyKey) =>
        rows.Length == 1 ? Loc.Format(oneKey, rows[0].FileName) : Loc.Format(manyKey, rows.Length);

    /// <summary>A question about what the command is about to do; the check box, when there is one, turns the primary
    /// button to danger.</summary>
    private MessageResult Ask(string titleKey, string message, MessageButtons buttons, string? primaryText = null,
        string? checkBoxText = null) =>
        _shell.ShowMessage(new MessageDialogOptions
        {
            Title = Loc.Get(titleKey),
            Message = message,
            Kind = MessageKind.Question,
            Buttons = buttons,
            PrimaryText = primaryText,
            CheckBoxText = checkBoxText,
            DangerWhenChecked = checkBoxText is not null,
        });

    /// <summary>A number in the parameter is the limit itself (a menu preset); otherwise the user is asked.</summary>
    private void SetSpeedLimit(object? parameter)
    {
        // A long or int parameter, or a string that parses as a long, is the limit itself.
        // Anything else opens a dialog prefilled with the first selected row's limit, or 0 when it
        // has none.
        long? limit = parameter switch
        {
            long value => value,
            int value => value,
            string text when long.TryParse(text, out var value) => value,
            _ => _shell.AskSpeedLimit(_selection.FirstOrDefault()?.Item.SpeedLimit ?? 0),
        };
        // A null answer (a cancelled dialog) changes nothing.
        if (limit is not { } bytesPerSecond) return;
        // Negative values are clamped, so -5 becomes 0.
        ForSelection(_ => true, id => DownloadManager.SetSpeedLimit(id, Math.Max(0, bytesPerSecond)));
    }

    /// <summary>A double-click: a finished download opens, any other shows its progress window.</summary>
    private void Activate(DownloadRowViewModel? row)
    {
        if (row is null) return;
        // A finished download opens its file; any other state shows the progress window instead.
        if (row.Status == DownloadStatus.Completed) Open(row);
        else _shell.ShowProgress(row.Id);
    }

    private void Open(DownloadRowViewModel row)
    {
        var path = row.Item.FullPath;
        // When the file is gone, the user is asked instead, and ResolveMissingFile carries out the
        // answer.
        if (_shell.FileExists(path)) Shell("Opening a download", () => _shell.OpenFile(path));
        else ResolveMissingFile(_shell.ShowMessage(FileMissingMessage(row.FileName, path)), row.Id, DownloadManager);
    }

    private void OpenFolder(DownloadRowViewModel row)
    {
        var path = row.Item.FullPath;
        // When the file is missing, the save directory is shown instead of selecting the file.
        Shell("Opening the download folder", () => _shell.ShowInFolder(_shell.FileExists(path) ? path : row.SaveDirectory));
    }

    /// <summary>
    /// Catches the errors that starting a shell program or reaching a file typically throw, and
    /// logs them; anything else propagates.
    /// </summary>
    private static void Shell(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn(what + " failed", ex);
        }
    }

    /// <summary>The question asked when a finished download's file is gone: download it again, or take it off the
    /// list.</summary>
    public static MessageDialogOptions FileMissingMessage(string fileName, string path) => new()
    {
        Title = Loc.Get("S.Main.FileMissing.Title"),
        Message = Loc.Format("S.Main.FileMissing.Message", fileName),
        Path = path,
        Kind = MessageKind.Warning,
        Buttons = MessageButtons.YesNoCancel,
        PrimaryText = Loc.Get("S.Main.FileMissing.Redownload"),
        SecondaryText = Loc.Get("S.Main.FileMissing.Remove"),
    };

    /// <summary>Carries out the answer to <see cref="FileMissingMessage"/>.</summary>
    public static void ResolveMissingFile(MessageResult answer, Guid downloadId, IDownloadManager downloads)
    {
        // Yes downloads the file again and No removes the entry while keeping files; Cancel or any
        // other choice does nothing. The method is static and takes the manager, so callers
        // outside this view model can use it too.
        if (answer.Choice == MessageChoice.Yes) Try(() => downloads.Redownload(downloadId), "Downloading a missing file again");
        else if (answer.Choice == MessageChoice.No) Try(() => downloads.Remove(downloadId, false), "Removing a missing file");
    }

    // ------------------------------------------------------------------ lists of addresses

    private async Task ImportTextAsync()
    {
        // A cancelled file picker returns null and nothing happens.
        if (_shell.PickOpenTextFile() is not { } path) return;
        string text;
        // A read failure is logged and shown to the user with the exception's message, and nothing
        // is imported.
        try { text = await _shell.ReadAllTextAsync(path, CancellationToken.None).ConfigureAwait(true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Reading the address list " + path + " failed", ex);
            Tell("S.Main.Import.Title", Loc.Format("S.Main.Import.Failed", ex.Message), MessageKind.Error);
            return;
        }
        var urls = UrlsIn(text);
        if (urls.Count == 0)
        {
            Tell("S.Main.Import.Title", Loc.Get("S.Main.Import.NoLinks"), MessageKind.Info);
            return;
        }
        // Added can be lower than urls.Count; the final message reports both numbers.
        var added = await _shell.AddDownloadsAsync(urls.Select(u => new NewDownloadRequest { Url = u }).ToList(), null, false)
            .ConfigureAwait(true);
        Tell("S.Main.Import.Title", Loc.Format("S.Main.Import.Added", added, urls.Count), MessageKind.Success);
    }

    /// <summary>Writes the addresses of the selected downloads, or of every download shown when none is selected.</summary>
    private async Task ExportTextAsync()
    {
        // The selection wins; with none, only rows passing the current category and search are
        // written. If the filter shows nothing, the file is written with no lines.
        var rows = _selection.Count > 0 ? _selection : _rows.Where(IsShown).ToArray();
        if (_shell.PickSaveTextFile("downloads.txt") is not { } path) return;
        try { await _shell.WriteAllLinesAsync(path, rows.Select(r => r.Url), CancellationToken.None).ConfigureAwait(true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Writing the address list " + path + " failed", ex);
            Tell("S.Main.Export.Title", Loc.Format("S.Main.Export.Failed", ex.Message), MessageKind.Error);
        }
    }

    private async Task ImportExternalAsync()
    {
        // Where external import is unavailable, the user gets a notice and nothing is imported.
        if (!_shell.CanImportExternalDownloads)
        {
            Tell("S.Main.ImportExternal.Title", Loc.Get("S.Main.ImportExternal.Unavailable"), MessageKind.Info);
            return;
        }
        // The summary reports both the imported and the skipped counts that the import returns.
        var result = await _shell.ImportExternalDownloadsAsync(CancellationToken.None).ConfigureAwait(true);
        Tell("S.Main.ImportExternal.Title", Loc.Format("S.Main.ImportExternal.Done", result.Imported, result.Skipped), MessageKind.Success);
    }

    /// <summary>
    /// No buttons are set here, so the dialog uses whatever its options default to.
    /// </summary>
    private void Tell(string titleKey, string message, MessageKind kind) =>
        _shell.ShowMessage(new MessageDialogOptions { Title = Loc.Get(titleKey), Message = message, Kind = kind });

    // ------------------------------------------------------------------ queues

    private static string? QueueIdOf(object? parameter) => parameter switch
    {
        IQueueItem queue => queue.Id,
        string { Length: > 0 } id => id,
        _ => null,
    };

    /// <summary>The queue the tree shows, when a queue's node is selected.</summary>
    private string? SelectedQueueId => _selectedCategory.Scope == CategoryScope.Queue ? _selectedCategory.QueueId : null;

    /// <summary>
    /// A queue that fails to start is logged, not shown to the user.
    /// </summary>
    private void StartQueue(string queueId) => Try(() => _services.Queues.StartQueue(queueId), "Starting queue " + queueId);

    /// <summary>Stops one queue, or every running queue when none is named.</summary>
    private void StopQueues(string? queueId)
    {
        // A named queue is stopped even if it is not marked running. Otherwise the running ids are
        // copied first, so stopping one queue cannot disturb the enumeration.
        foreach (var id in queueId is not null ? [queueId] : _queues.Where(q => q.IsRunning).Select(q => q.Id).ToArray())
            Try(() => _services.Queues.StopQueue(id), "Stopping queue " + id);
    }

    // ------------------------------------------------------------------ view

    /// <summary>A column header's click: the same column again turns the order round.</summary>
    private void Sort(string? column)
    {
        if (string.IsNullOrEmpty(column)) return;
        // Clicking the sort column again flips the order; a new column starts ascending. For
        // example, Size ascending then Size gives descending, and then Name gives Name ascending.
        _sortDescending = _sortColumn == column && !_sortDescending;
        _sortColumn = column;
        // Before the window has made its view there is nothing to re-sort, but the new column is
        // still stored and raised.
        if (_view is not null) ApplySort();
        Raise(nameof(SortColumn));
        Raise(nameof(SortDescending));
    }

    private void SetTheme(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // The setting is saved before the theme is applied, so the choice persists even if
        // applying it fails.
        _services.Settings.Current.General.Theme = value;
        SaveSettings();
        ApplyTheme(value);
        Raise(nameof(ThemeSetting));
    }

    /// <summary>
    /// Kept out of SetTheme's body by NoInlining, like the WPF-only members of the main part, so
    /// ThemeManager is only loaded when this method itself runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ApplyTheme(string value) => Themes.ThemeManager.SetMode(Themes.ThemeManager.ParseMode(value));

    private void SetLanguage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        _services.Settings.Current.General.Language = value;
        SaveSettings();
        // The language is switched after saving; the LanguageChanged event then refreshes the
        // texts of the rows, queues and tree.
        LocalizationManager.SetLanguage(value);
        Raise(nameof(LanguageSetting));
    }

    /// <summary>Asks before quitting while downloads run; they stop and resume next time.</summary>
    public bool ConfirmExit()
    {
        // With nothing running, exit goes ahead without a question. Otherwise the question names
        // the count of running downloads, and only Yes exits.
        return _activeCount == 0
               || Ask("S.Main.Exit.Title", Loc.Format("S.Main.Exit.Message", _activeCount), MessageButtons.YesNo).IsPositive;
    }
}
