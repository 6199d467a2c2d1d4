/*
 * Backs a link-grabber dialog: it turns a page scan, or a list of links handed over from a
 * browser, into checkable rows and submits the checked, visible rows to the backend as download
 * requests. Rows live in one observable collection shown through a filtered collection view. Each
 * change to the kind, extension, text, regex or minimum-size filter refreshes the view and
 * recounts visible and selected rows, and those counts enable or disable the commands. Scans run
 * one at a time under their own cancellation source. Size probes for rows the view reports as
 * shown run at most four at a time under a shared source that each scan resets. Localized texts
 * are kept as delegates so a language change can rebuild them in place.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

public sealed partial class GrabberViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Holds every row from the last scan or link list; filtering happens in View, never by
    /// removing rows from here.
    /// </summary>
    public ObservableCollection<GrabbedRow> Rows { get; } = [];

    public GrabberViewModel(IGrabberBackend backend, ISettingsShell shell,
        GrabberRequest request)
    {
        _backend = backend;
        _shell = shell;
        _request = request;
        // A null page URL becomes empty, so ScanCommand's blank check and the Trim in ScanAsync do
        // not see null.
        _pageUrl = request.PageUrl ?? "";

        View = CollectionViewSource.GetDefaultView(Rows);
        // The filter delegates to Matches, so every rule checked there decides what the grid
        // shows.
        View.Filter = o => o is GrabbedRow row && Matches(row);
        // Live filtering on Size lets a row appear or disappear as soon as its probed size crosses
        // the minimum, without a full Refresh; it is only turned on when the view supports it.
        if (View is ICollectionViewLiveShaping live && live.CanChangeLiveFiltering)
        {
            live.LiveFilteringProperties.Add(nameof(GrabbedRow.Size));
            live.IsLiveFiltering = true;
        }

        // The first entry has a null key and an empty name, standing for no category; it is also
        // the initial selection.
        var categories = new List<CategoryOption> { new(null, "") };
        categories.AddRange(backend.Categories.Select(
            c => new CategoryOption(c.Key, CategoryNames.Display(c.Key, c.Name))));
        CategoryOptions = [.. categories];
        _category = CategoryOptions[0];

        Queues = backend.Queues.Select(q => new QueueOption(q.Id, q.Name)).ToList();

        // The options start with only the any-extension entry; RebuildExtensions adds the rest
        // once rows exist.
        ExtensionOptions = new ObservableCollection<ExtensionOption> { AnyExtension };
        _extension = AnyExtension;

        // Scanning is allowed only while no scan runs and the address is not blank; whether the
        // address is valid is checked later, inside ScanAsync.
        ScanCommand = new AsyncCommand(ScanAsync,
            () => !_isScanning && !string.IsNullOrWhiteSpace(_pageUrl),
            ShowUnexpected);
        // Stop only cancels the current token; the finally block in ScanAsync does the state
        // cleanup.
        StopCommand = new RelayCommand(() => _scanCts?.Cancel(), () => _isScanning);
        // The selection commands act on the rows the view currently shows, so they are enabled
        // only while at least one row is visible.
        SelectAllCommand = new RelayCommand(() => SetChecked(_ => true), () => _visibleCount > 0);
        SelectNoneCommand = new RelayCommand(() => SetChecked(_ => false), () => _visibleCount > 0);
        InvertCommand = new RelayCommand(() => SetChecked(r => !r.IsChecked), () => _visibleCount > 0);
        BrowseCommand = new RelayCommand(() =>
        {
            // The previous folder is offered as the starting point only when it passes folder-path
            // validation.
            var folder = shell.PickFolder(
                SettingsValidation.IsFolderPath(_saveFolder) ? _saveFolder : null,
                AccessKeys.Strip(Loc.Get("S.Grabber.SaveTo")));
            if (folder != null)
                SaveFolder = folder;
        });
        // Download passes no queue id and starts the downloads at once.
        DownloadCommand = new AsyncCommand(() => AddAsync(null, true), () => CanAdd, ShowUnexpected);
        // Add to queue takes the queue from the command parameter and falls back to "main" when
        // the parameter is not a QueueOption; these downloads are not started.
        AddToQueueCommand = new AsyncCommand(p => AddAsync((p as QueueOption)?.Id ?? "main", false),
            _ => CanAdd, ShowUnexpected);

        // پس از همهٔ فیلدها: LoadLinks به View و RebuildExtensions دست می‌زند.
        if (request.Links is { Count: > 0 })
            LoadLinks(request.Links);
        // Unsubscribed in Dispose; otherwise the static event would keep this view model
        // reachable.
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// An empty extension with count zero means no extension filter, because Matches skips the
    /// extension test when Extension is empty. Each read builds a fresh instance.
    /// </summary>
    private static ExtensionOption AnyExtension => new("", 0, "");

    public string PageUrl
    {
        get => _pageUrl;
        set
        {
            // Editing the address clears any earlier invalid-address message and re-evaluates
            // ScanCommand, whose availability depends on the address being non-blank.
            if (!Set(ref _pageUrl, value ?? "")) return;
            AddressError = null;
            ScanCommand.RaiseCanExecuteChanged();
        }
    }
    public string? AddressError
    {
        get => _addressError;
        private set => Set(ref _addressError, value);
    }
    public event Action? FocusAddressRequested;

    public bool FollowLinks { get => _followLinks; set => Set(ref _followLinks, value); }
    public bool SameSiteOnly { get => _sameSiteOnly; set => Set(ref _sameSiteOnly, value); }

    /// <summary>
    /// True exactly when the request carried at least one link; EmptyText also uses this to skip
    /// the start hint.
    /// </summary>
    public bool IsFromExtension => _request.Links is { Count: > 0 };
    /// <summary>
    /// Uses the page title, falls back to the page URL when the title is blank, and then to empty.
    /// </summary>
    public string? SourceText => IsFromExtension
        ? Loc.Format("S.Grabber.FromBrowser", string.IsNullOrWhiteSpace(_request.PageTitle)
            ? _request.PageUrl ?? "" : _request.PageTitle!)
        : null;

    #region State

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // The scanning state feeds both command states and the empty-state texts, so all of
            // them are raised together.
            if (!Set(ref _isScanning, value)) return;
            ScanCommand.RaiseCanExecuteChanged();
            ((RelayCommand)StopCommand).RaiseCanExecuteChanged();
            Raise(nameof(ShowEmptyState), nameof(EmptyText));
        }
    }

    /// <summary>-۱ یعنی نامعین.</summary>
    public double ScanProgress
    {
        get => _scanProgress;
        private set
        {
            // A progress of -1 means indeterminate.
            if (Set(ref _scanProgress, value))
                Raise(nameof(ScanProgressPercent), nameof(IsScanIndeterminate));
        }
    }
    /// <summary>
    /// A negative progress counts as zero percent, so the indeterminate case never yields a
    /// negative value; 0.25 becomes 25.
    /// </summary>
    public double ScanProgressPercent => Math.Max(0, _scanProgress) * 100;
    public bool IsScanIndeterminate => _scanProgress < 0;

    public string? ScanStatus
    {
        get => _scanStatus;
        private set => Set(ref _scanStatus, value);
    }

    public string? MessageTitle
    {
        get => _messageTitle;
        private set { if (Set(ref _messageTitle, value)) Raise(nameof(HasMessage)); }
    }
    public string? MessageText
    {
        get => _messageText;
        private set => Set(ref _messageText, value);
    }
    public InfoBarSeverity MessageSeverity
    {
        get => _messageSeverity;
        private set => Set(ref _messageSeverity, value);
    }
    /// <summary>
    /// A message counts as shown while it has a title; body text alone does not count.
    /// </summary>
    public bool HasMessage => _messageTitle is not null;
    public void DismissMessage()
    {
        // The delegates are cleared first so a later language change cannot bring the dismissed
        // message back.
        _messageTitleText = _messageBodyText = null;
        MessageTitle = null;
    }

    /// <summary>متن وضعیت را به‌یاد می‌آورد تا با عوض شدن زبان دوباره ساخته شود.</summary>
    private void SetScanStatus(Func<string>? text)
    {
        // Keeping the delegate lets OnLanguageChanged call it again; passing null clears both the
        // delegate and the shown status.
        _scanStatusText = text;
        ScanStatus = text?.Invoke();
    }

    public AsyncCommand ScanCommand { get; }
    public ICommand StopCommand { get; }

    #endregion

    #region Filters

    public ICollectionView View { get; }

    public GrabberKindFilter KindFilter
    {
        get => _kind;
        set
        {
            if (!Set(ref _kind, value)) return;
            // Every Is* flag is raised so radio-style bindings update, and then the view is
            // filtered again.
            Raise(nameof(IsAllFiles), nameof(IsVideo), nameof(IsAudio), nameof(IsArchives),
                nameof(IsDocuments), nameof(IsPrograms), nameof(IsImages), nameof(IsPages));
            RefreshView();
        }
    }
    /// <summary>
    /// Each Is* setter acts only on true; a radio button turning off writes false, and that write
    /// must not change the filter.
    /// </summary>
    public bool IsAllFiles { get => _kind == GrabberKindFilter.AllFiles; set { if (value) KindFilter = GrabberKindFilter.AllFiles; } }
    public bool IsVideo { get => _kind == GrabberKindFilter.Video; set { if (value) KindFilter = GrabberKindFilter.Video; } }
    public bool IsAudio { get => _kind == GrabberKindFilter.Audio; set { if (value) KindFilter = GrabberKindFilter.Audio; } }
    public bool IsArchives { get => _kind == GrabberKindFilter.Archives; set { if (value) KindFilter = GrabberKindFilter.Archives; } }
    public bool IsDocuments { get => _kind == GrabberKindFilter.Documents; set { if (value) KindFilter = GrabberKindFilter.Documents; } }
    public bool IsPrograms { get => _kind == GrabberKindFilter.Programs; set { if (value) KindFilter = GrabberKindFilter.Programs; } }
    public bool IsImages { get => _kind == GrabberKindFilter.Images; set { if (value) KindFilter = GrabberKindFilter.Images; } }
    public bool IsPages { get => _kind == GrabberKindFilter.Pages; set { if (value) KindFilter = GrabberKindFilter.Pages; } }

    public ObservableCollection<ExtensionOption> ExtensionOptions { get; }
    public ExtensionOption SelectedExtension
    {
        get => _extension;
        // A null selection falls back to the any-extension option instead of being stored.
        set { if (Set(ref _extension, value ?? AnyExtension)) RefreshView(); }
    }

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (!Set(ref _filterText, value ?? "")) return;
            // The regex is rebuilt before the refresh so Matches uses the pattern for the current
            // text.
            UpdateRegex();
            RefreshView();
        }
    }
    public bool UseRegex
    {
        get => _useRegex;
        set
        {
            if (!Set(ref _useRegex, value)) return;
            UpdateRegex();
            RefreshView();
        }
    }
    public string? RegexError
    {
        get => _regexError;
        private set { if (Set(ref _regexError, value)) Raise(nameof(HasRegexError)); }
    }
    public bool HasRegexError => _regexError is not null;

    public double MinSizeKb
    {
        get => _minSizeKb;
        // Negative values are stored as zero, which Matches treats as no size filter.
        set { if (Set(ref _minSizeKb, Math.Max(0, value))) RefreshView(); }
    }

    public int VisibleCount
    {
        get => _visibleCount;
        // The visible count drives both the summary text and the empty-state overlay.
        private set { if (Set(ref _visibleCount, value)) Raise(nameof(CountText), nameof(ShowEmptyState)); }
    }
    public int SelectedCount
    {
        get => _selectedCount;
        // The selected count is what CanAdd checks, so both add commands are re-evaluated on each
        // change.
        private set { if (Set(ref _selectedCount, value)) RaiseAddCommands(); }
    }
    /// <summary>
    /// With 10 rows, of which 4 pass the filters and 2 are checked, this gives the Shown text for 4
    /// of 10 and then the Selected text for 2. With all 10 visible it uses the Found text instead,
    /// and with no rows it returns an empty string.
    /// </summary>
    public string CountText => Rows.Count == 0 ? ""
        : (_visibleCount == Rows.Count
            ? Loc.Format("S.Grabber.Found", Rows.Count)
            : Loc.Format("S.Grabber.Shown", _visibleCount, Rows.Count))
          + "  ·  " + Loc.Format("S.Grabber.Selected", _selectedCount);

    public bool HasRows => Rows.Count > 0;
    public bool ShowEmptyState => _visibleCount == 0;
    public string EmptyText
    {
        get
        {
            // The checks are ordered. An active scan with no rows comes first, then a failed scan,
            // then the hint shown before any scan (but not for browser links), and last no links
            // at all versus links hidden by filters.
            if (_isScanning && Rows.Count == 0) return Loc.Get("S.Grabber.ScanningEmpty");
            if (_lastScanFailed && Rows.Count == 0) return Loc.Get("S.Grabber.FailedHint");
            if (!_hasScanned && !IsFromExtension) return Loc.Get("S.Grabber.StartHint");
            return Rows.Count == 0 ? Loc.Get("S.Grabber.NoLinks") : Loc.Get("S.Grabber.NoMatch");
        }
    }

    /// <summary>فقط وقتی که ردیف‌ها از چند صفحه پیدا شده باشند؛ ستونی
    /// که همهٔ ردیف‌هایش یکسان‌اند بی‌معنی است.</summary>
    public bool ShowSourceColumn
    {
        get => _showSourceColumn;
        private set => Set(ref _showSourceColumn, value);
    }

    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }
    public ICommand InvertCommand { get; }

    #endregion

    #region Save

    public IReadOnlyList<CategoryOption> CategoryOptions { get; }
    public CategoryOption SelectedCategory
    {
        get => _category;
        // Null is ignored, so the combo box cannot leave the save settings without a category
        // option.
        set { if (value != null) Set(ref _category, value); }
    }

    public string SaveFolder
    {
        get => _saveFolder;
        // Changing the folder clears any earlier validation error.
        set { if (Set(ref _saveFolder, value ?? "")) FolderError = null; }
    }
    public string? FolderError
    {
        get => _folderError;
        private set => Set(ref _folderError, value);
    }
    public event Action? FocusFolderRequested;

    public IReadOnlyList<QueueOption> Queues { get; }

    public ICommand BrowseCommand { get; }
    public AsyncCommand DownloadCommand { get; }
    public AsyncCommand AddToQueueCommand { get; }

    /// <summary>
    /// Adding is blocked while an add is running and while no visible row is checked.
    /// </summary>
    private bool CanAdd => !_adding && _selectedCount > 0;

    public event Action? Added;

    #endregion

    #region Scan

    /// <summary>
    /// Reads the page (and, with Follow links, the pages it links to on the same site) through the backend. A
    /// second scan of the same list merges into it, so the rows already checked and sized stay as they are.
    /// </summary>
    private async Task ScanAsync()
    {
        // Only absolute http or https addresses are scanned; anything else sets the error and asks
        // the view to focus the address box, without starting a scan.
        if (!Uri.TryCreate(_pageUrl.Trim(), UriKind.Absolute, out var page) || page.Scheme is not ("http" or "https"))
        {
            AddressError = Loc.Get("S.Grabber.InvalidAddress");
            FocusAddressRequested?.Invoke();
            return;
        }

        // The source is disposed when this method ends; _scanCts is cleared in finally, so Stop
        // and Dispose only reach it while the scan runs.
        using var cts = new CancellationTokenSource();
        _scanCts = cts;
        DismissMessage();
        // Rows still without a size lose their probe flag because ResetProbes cancels every queued
        // and running probe; clearing the flag lets ShowingRows ask for them again.
        foreach (var row in Rows.Where(r => r.Size is null))
            row.ProbeRequested = false;
        ResetProbes();
        // Rows created from this scan's results are given this page through SetStartPage.
        _startPage = page;
        // Progress stays indeterminate until the backend reports a page total.
        ScanProgress = -1;
        IsScanning = true;
        var progress = new Progress<GrabberProgress>(p =>
        {
            // For example, 3 of 12 pages done gives 0.25; with no total yet the value is -1, which
            // means indeterminate.
            ScanProgress = p.PagesTotal > 0 ? Math.Clamp((double)p.PagesDone / p.PagesTotal, 0, 1) : -1;
            // The status is the URL being read, so a language change rebuilds the same URL.
            SetScanStatus(() => p.CurrentUrl);
        });
        try
        {
            // Follow links means a depth of one: the start page and the pages it links to, and no
            // further.
            var options = new GrabberOptions { Depth = _followLinks ? 1 : 0, SameSiteOnly = _sameSiteOnly };
            // ConfigureAwait(true) resumes on the captured context, so the row and property
            // updates below run there.
            var result = await _backend.ScanAsync(page, options, progress, cts.Token).ConfigureAwait(true);
            _hasScanned = true;
            _lastScanFailed = false;
            // A later scan merges into the existing rows so checks and sizes survive; the first
            // scan replaces the list outright.
            if (Rows.Count > 0) MergeResults(result.Links);
            else ShowResults(result.Links);
            // Per-page errors are only logged, and a partial result is still shown.
            foreach (var error in result.Errors)
                Log.Warn("Link grabber: " + error);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A cancellation caused by this scan's own source (Stop or Dispose) is only logged and
            // shows no message.
            Log.Info("Link grabber scan stopped");
        }
        catch (Exception ex) when (ex is GrabberException or HttpRequestException or OperationCanceledException)
        {
            // An OperationCanceledException not caused by this scan's source lands here, and
            // DescribeScanError reports it as a timeout.
            Log.Warn("Link grabber scan failed", ex);
            _lastScanFailed = true;
            // The message is a delegate so a language change can describe the same exception
            // again.
            ShowMessage(InfoBarSeverity.Error, () => DescribeScanError(ex), null);
        }
        finally
        {
            // Cleanup runs on success, stop and failure alike, leaving progress indeterminate and
            // the scan commands re-evaluated.
            _scanCts = null;
            SetScanStatus(null);
            ScanProgress = -1;
            IsScanning = false;
        }
    }

    /// <summary>Queues a size probe for a file row the user can see; pages and rows already asked about are left alone.</summary>
    private void RequestSize(GrabbedRow row)
    {
        // No probe is started when the flag is set, the size is known or the row is a page; pages
        // are never sized.
        if (row.ProbeRequested || row.Size is not null || row.Kind == GrabbedLinkKind.Page)
            return;
        row.ProbeRequested = true;
        // Each probe gets its own source linked to the shared probe source. ResetProbes can
        // therefore cancel all of them at once, while ShowingRows cancels just one.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_probeCts.Token);
        // Only waiting probes are tracked here; ProbeAsync removes the entry once it gets a slot.
        _queuedProbes[row] = cts;
        // The task is not awaited; ProbeAsync catches its own exceptions.
        _ = ProbeAsync(row, cts);
    }

    /// <summary>کد HTTP و خطای شبکه را به پیام خوانا تبدیل می‌کند تا کاربر
    /// بداند مشکل در دسترسی به سایت است نه در نشانی داده‌شده.</summary>
    internal static string DescribeScanError(Exception ex)
    {
        // Any cancellation, and any inner cancel or timeout, is reported as a timeout; this is
        // checked before the status code.
        if (ex is OperationCanceledException
            || ex.InnerException is OperationCanceledException or TimeoutException)
            return Loc.Get("S.Error.Timeout");
        // The status code is read from the message text. "HTTP 403" gives 403, which maps to the
        // forbidden text; 500 gives the generic HTTP text with the code.
        var m = HttpStatusRegex().Match(ex.Message);
        if (m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var code))
            return code switch
            {
                401 or 403 => Loc.Get("S.Grabber.Forbidden"),
                404 => Loc.Get("S.Error.NotFound"),
                _ => Loc.Format("S.Error.Http", code),
            };
        // Without a status code, network-level failures get the network message; anything else
        // gets the generic scan-failed text.
        if (ex is HttpRequestException
            || ex.InnerException is HttpRequestException or System.Net.Sockets.SocketException)
            return Loc.Get("S.Error.Network");
        return Loc.Get("S.Grabber.ScanFailedBody");
    }

    /// <summary>
    /// A source-generated regex that captures exactly three digits after "HTTP ".
    /// </summary>
    [GeneratedRegex("HTTP (\\d{3})")] private static partial Regex HttpStatusRegex();

    private void LoadLinks(IReadOnlyList<string> links)
    {
        // پایهٔ پیوندهای نسبی خود صفحه است؛ اگر نشانی صفحه نبود، نخستین پیوند مطلق.
        Uri? start = Uri.TryCreate(_request.PageUrl, UriKind.Absolute, out var own) ? own
            : links.Select(l => Uri.TryCreate(l, UriKind.Absolute, out var u) ? u : null)
                .FirstOrDefault(u => u != null);
        // Without any absolute base nothing can be classified, so no rows are shown.
        if (start is null)
            return;

        // The start page is the request's own page only; when the base came from the first link,
        // it stays null.
        _startPage = own;
        // Links are classified locally against the base and the backend's categories, with no
        // network scan.
        ShowResults(LinkGrabber.ClassifyLinks(links, start, _backend.Categories).Links);
    }

    /// <summary>ادغام نتیجهٔ عمق بالا با حالتِ «فقط همین صفحه». سطرهای
    /// پیداشده دوباره ساخته نمی‌شوند تا تیک و وضعیت حجم حفظ شود.</summary>
    private void MergeResults(IReadOnlyList<GrabbedLink> links)
    {
        // Existing rows are indexed by exact URL; TryAdd keeps the first of any duplicate URLs.
        var current = new Dictionary<string, GrabbedRow>(StringComparer.Ordinal);
        foreach (var row in Rows)
            current.TryAdd(row.Url, row);

        var merged = new List<GrabbedRow>(links.Count);
        // Each match is removed as it is used, so a URL repeated in the new links reuses the old
        // row only once.
        foreach (var link in links)
        {
            // ردیف قبلی فقط وقتی نوع یکی باشد دوباره به کار می‌رود.
            if (current.Remove(link.Url, out var existing) && existing.Kind == link.Kind)
            {
                merged.Add(existing);
                continue;
            }
            // An old row under the same URL but with a different kind is dropped and replaced, so
            // it is unhooked first.
            if (existing != null)
                existing.CheckedChanged -= OnRowChecked;

            var row = new GrabbedRow(link);
            row.SetStartPage(_startPage);
            row.CheckedChanged += OnRowChecked;
            merged.Add(row);
        }
        // Rows missing from the new result are unhooked and leave the list.
        foreach (var old in current.Values)
        {
            old.CheckedChanged -= OnRowChecked;
        }

        // The list is cleared and refilled in the new result order, so the grid follows the
        // backend's order while reusing the kept row objects.
        Rows.Clear();
        foreach (var row in merged)
            Rows.Add(row);
        AfterRowsChanged();
    }

    private void ShowResults(IReadOnlyList<GrabbedLink> links)
    {
        // Old rows are unhooked before clearing so their check events no longer reach this view
        // model.
        foreach (var row in Rows)
        {
            row.CheckedChanged -= OnRowChecked;
        }
        Rows.Clear();
        foreach (var link in links)
        {
            var row = new GrabbedRow(link);
            row.SetStartPage(_startPage);
            row.CheckedChanged += OnRowChecked;
            Rows.Add(row);
        }

        // اگر همهٔ پیوندها صفحه باشند، فیلتر روی صفحه‌ها می‌رود.
        if (Rows.Count > 0 && Rows.All(r => r.Kind == GrabbedLinkKind.Page))
            KindFilter = GrabberKindFilter.Pages;

        AfterRowsChanged();
    }

    private void AfterRowsChanged()
    {
        RebuildExtensions();
        // The source column shows only when at least two distinct FoundOn values exist;
        // Skip(1).Any() becomes true from the second distinct value on.
        ShowSourceColumn = Rows.Select(r => r.FoundOn).Distinct(StringComparer.Ordinal).Skip(1).Any();
        Raise(nameof(HasRows), nameof(EmptyText));
        RefreshView();
    }

    private void RebuildExtensions()
    {
        // The chosen extension is remembered by its text so it can be selected again after the
        // list is rebuilt.
        var current = _extension?.Extension ?? "";
        ExtensionOptions.Clear();
        ExtensionOptions.Add(AnyExtension);
        // Options cover only file rows with an extension, grouped case-insensitively and ordered
        // by count, then by name. Five "MP4"/"mp4" rows and two "zip" rows give "mp4" first, then
        // "zip".
        foreach (var group in Rows
            .Where(r => r.Kind != GrabbedLinkKind.Page && r.Extension.Length > 0)
            .GroupBy(r => r.Extension, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The stored value is lowercase, and the label is uppercase with the count, for
            // example "MP4  ·  5".
            ExtensionOptions.Add(new ExtensionOption(
                group.Key.ToLowerInvariant(), group.Count(),
                group.Key.ToUpperInvariant() + "  ·  " + group.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        // If the earlier extension no longer occurs, the filter falls back to any extension. The
        // field is set directly and only raised; AfterRowsChanged, the caller, refreshes the view
        // next.
        _extension = ExtensionOptions.FirstOrDefault(o => o.Extension == current) ?? ExtensionOptions[0];
        Raise(nameof(SelectedExtension));
    }

    public bool Matches(GrabbedRow row)
    {
        // AllFiles means every kind except pages, and Video also covers streams; any other filter
        // value accepts every row.
        var kindOk = _kind switch
        {
            GrabberKindFilter.AllFiles => row.Kind != GrabbedLinkKind.Page,
            GrabberKindFilter.Video => row.Kind is GrabbedLinkKind.Video or GrabbedLinkKind.Stream,
            GrabberKindFilter.Audio => row.Kind == GrabbedLinkKind.Audio,
            GrabberKindFilter.Archives => row.Kind == GrabbedLinkKind.Archive,
            GrabberKindFilter.Documents => row.Kind == GrabbedLinkKind.Document,
            GrabberKindFilter.Programs => row.Kind == GrabbedLinkKind.Program,
            GrabberKindFilter.Images => row.Kind == GrabbedLinkKind.Image,
            GrabberKindFilter.Pages => row.Kind == GrabbedLinkKind.Page,
            _ => true,
        };
        if (!kindOk) return false;
        if (_extension is { Extension.Length: > 0 }
            && !string.Equals(row.Extension, _extension.Extension, StringComparison.OrdinalIgnoreCase))
            return false;
        // Rows whose size is still unknown pass this test. With 100 KB, a 50,000-byte file is
        // hidden (below 102,400) while an unprobed file stays.
        if (_minSizeKb > 0 && row.Size is { } size && size < _minSizeKb * 1024) return false;
        if (_filterText.Length > 0)
        {
            if (_useRegex)
            {
                // An invalid pattern leaves _regex null, so the text test then passes every row;
                // otherwise a row passes if the pattern hits either its file name or its URL.
                if (_regex != null && !SafeIsMatch(_regex, row.FileName) && !SafeIsMatch(_regex, row.Url))
                    return false;
            }
            else if (!row.FileName.Contains(_filterText, StringComparison.CurrentCultureIgnoreCase)
                && !row.Url.Contains(_filterText, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static bool SafeIsMatch(Regex regex, string text)
    {
        // The regex has a 50 ms timeout; a row whose match times out counts as not matching.
        try { return regex.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    private void UpdateRegex()
    {
        // The old pattern and error are cleared first, so switching back to plain text or clearing
        // the filter leaves no stale regex.
        _regex = null;
        RegexError = null;
        if (!_useRegex || _filterText.Length == 0) return;
        try
        {
            // Case-insensitive and culture-invariant, with a 50 ms match timeout that bounds the
            // time spent on each row.
            _regex = new Regex(_filterText, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(50));
        }
        catch (ArgumentException)
        {
            // An invalid pattern only shows an error, and filtering behaves as though no pattern
            // were set.
            RegexError = Loc.Get("S.Grabber.RegexInvalid");
        }
    }

    private void SetChecked(Func<GrabbedRow, bool> value)
    {
        // The visible rows are copied to a list before any check changes, and the counts are
        // recomputed once afterwards.
        foreach (var row in View.Cast<GrabbedRow>().ToList())
            row.IsChecked = value(row);
        UpdateCounts();
    }

    public void CopyAddresses(IEnumerable<GrabbedRow> rows)
    {
        // Blank URLs are skipped, and nothing is copied when none remain; the addresses are joined
        // one per line.
        var urls = rows.Select(r => r.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count > 0)
            _shell.CopyText(string.Join(Environment.NewLine, urls));
    }

    /// <summary>
    /// Only rows that are both checked and pass the current filters count, so checked rows hidden
    /// by a filter are never added.
    /// </summary>
    public IReadOnlyList<GrabbedRow> SelectedRows
        => Rows.Where(r => r.IsChecked && Matches(r)).ToList();

    private void OnRowChecked()
    {
        // Posting to the current context folds a burst of check changes into one recount; without
        // a context, the recount runs immediately.
        var sync = SynchronizationContext.Current;
        if (sync is null) { UpdateCounts(); return; }
        // Only one recount is pending at a time; the flag is cleared inside the posted callback,
        // before counting.
        if (_refreshPosted) return;
        _refreshPosted = true;
        sync.Post(_ =>
        {
            _refreshPosted = false;
            UpdateCounts();
        }, null);
    }

    private bool _refreshPosted, _countsPosted;
    private bool _showSourceColumn;

    private void RefreshView()
    {
        // Refresh reapplies the filter to all rows, and the counts and empty text follow because
        // they use the same Matches result.
        View.Refresh();
        UpdateCounts();
        Raise(nameof(EmptyText));
    }

    /// <summary>
    /// Used by size probes. Under a minimum size each new size may change visibility, and posting
    /// batches many such results into one recount.
    /// </summary>
    private void RequestCountsUpdate()
    {
        var sync = SynchronizationContext.Current;
        if (sync is null) { UpdateCounts(); return; }
        if (_countsPosted) return;
        _countsPosted = true;
        sync.Post(_ =>
        {
            _countsPosted = false;
            // The posted callback may run after Dispose, when no recount is wanted.
            if (_disposed)
                return;
            UpdateCounts();
            Raise(nameof(EmptyText));
        }, null);
    }

    /// <summary>
    /// Counts walk all rows through Matches rather than the view, so they agree with SelectedRows.
    /// </summary>
    private void UpdateCounts()
    {
        var visible = 0;
        var selected = 0;
        foreach (var row in Rows)
            if (Matches(row))
            {
                visible++;
                if (row.IsChecked) selected++;
            }
        VisibleCount = visible;
        SelectedCount = selected;
        Raise(nameof(CountText));
        // The selection commands depend on the visible count.
        foreach (var c in new ICommand[] { SelectAllCommand, SelectNoneCommand, InvertCommand })
            (c as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RaiseAddCommands()
    {
        DownloadCommand.RaiseCanExecuteChanged();
        AddToQueueCommand.RaiseCanExecuteChanged();
    }

    /// <summary>سنجش حجم صف‌شدهٔ ردیف‌هایی که از دید افتاده‌اند لغو می‌شود
    /// و برای ردیف‌های دیده‌شده حجم خواسته می‌شود.</summary>
    public void ShowingRows(IReadOnlyCollection<GrabbedRow> rows)
    {
        if (_disposed)
            return;

        // A set passed by the caller is reused; otherwise one is built for the containment checks.
        var shown = rows as IReadOnlySet<GrabbedRow> ?? rows.ToHashSet();
        // Only probes still waiting for a slot are in _queuedProbes. Rows that leave view cancel
        // their pending probe and can be asked for again later, while probes already running go
        // on.
        foreach (var (row, cts) in _queuedProbes.Where(p => !shown.Contains(p.Key)).ToList())
        {
            _queuedProbes.Remove(row);
            cts.Cancel();
            row.ProbeRequested = false;
        }

        // RequestSize skips sized, already requested and page rows, so repeated calls for the same
        // rows do not queue twice.
        foreach (var row in rows)
            RequestSize(row);
    }

    /// <summary>
    /// The number of probes currently waiting for a slot.
    /// </summary>
    internal int QueuedProbeCount => _queuedProbes.Count;

    private async Task ProbeAsync(GrabbedRow row, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            // At most ProbeConcurrency probes hold a slot at once; the others wait here and can be
            // cancelled while waiting.
            await _probeSlots.WaitAsync(ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancelled while waiting: no slot was taken, and whoever cancelled has already
            // removed the entry, so only the source is disposed.
            cts.Dispose();
            return;
        }
        // The entry is removed only if it still belongs to this probe, since a newer request for
        // the same row may have replaced it.
        if (_queuedProbes.TryGetValue(row, out var waiting) && waiting == cts)
            _queuedProbes.Remove(row);
        try
        {
            // A cancellation between getting the slot and starting is caught below, and the
            // finally block still releases the slot.
            ct.ThrowIfCancellationRequested();
            row.IsProbing = true;
            // The probe builds the same request as a download, but without a file name.
            var size = await _backend.ProbeSizeAsync(BuildRequest(row, probe: true), ct)
                .ConfigureAwait(true);
            // A result that arrives after cancellation is dropped, so a new scan does not get
            // stale sizes.
            if (ct.IsCancellationRequested)
                return;
            row.Size = size;
            // Only a minimum size lets a new size change visibility, so the counts are recomputed
            // only then.
            if (_minSizeKb > 0 && size.HasValue)
                RequestCountsUpdate();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failed probe leaves the size unknown, and ProbeRequested stays set, so the row is
            // not probed again until a new scan clears the flag.
            Log.Debug("Size probe failed: " + ex.Message);
        }
        finally
        {
            // This finally block is reached only after WaitAsync succeeded, so each release
            // matches one acquired slot.
            row.IsProbing = false;
            _probeSlots.Release();
            cts.Dispose();
        }
    }

    private void ResetProbes()
    {
        // Cancelling the shared source cancels every linked probe source, queued or running, and a
        // fresh source serves later probes.
        _probeCts.Cancel();
        _probeCts.Dispose();
        _probeCts = new CancellationTokenSource();
        // The entries are not disposed here; each ProbeAsync disposes its own source when it ends.
        _queuedProbes.Clear();
    }

    private NewDownloadRequest BuildRequest(GrabbedRow row, bool probe = false)
    {
        // The page counts as the same site when both URLs are absolute, their IDN hosts match
        // ignoring case, and the link does not go from https down to http. An https page linking
        // to http on the same host is treated as another site.
        var sameSite = Uri.TryCreate(_request.PageUrl ?? _pageUrl, UriKind.Absolute, out var doc)
            && Uri.TryCreate(row.Url, UriKind.Absolute, out var link)
            && string.Equals(doc.IdnHost, link.IdnHost, StringComparison.OrdinalIgnoreCase)
            && !(doc.Scheme == Uri.UriSchemeHttps && link.Scheme == Uri.UriSchemeHttp);
        // The page a row was found on is sent as its referrer. The row's file name is used only
        // for real downloads and only when the link carries one.
        return new NewDownloadRequest
        {
            Url = row.Url,
            Referrer = row.FoundOn,
            UserAgent = _request.UserAgent,
            // پیوند از سایتی دیگر کوکی‌های صفحه را همراه نمی‌برد.
            Cookies = sameSite ? _request.Cookies : null,
            FileName = probe || string.IsNullOrWhiteSpace(row.Link.FileName) ? null
                : row.Link.FileName,
            Category = _category.Key,
            SaveDirectory = string.IsNullOrWhiteSpace(_saveFolder) ? null : _saveFolder.Trim(),
            KnownSize = row.Size,
            ContentType = row.Link.ContentType,
            Source = "grabber",
        };
    }

    private async Task AddAsync(string? queueId, bool start)
    {
        // A blank folder is allowed and means no save directory; a non-blank invalid path stops
        // the add and asks the view to focus the folder box.
        if (!string.IsNullOrWhiteSpace(_saveFolder) && !SettingsValidation.IsFolderPath(_saveFolder))
        {
            FolderError = Loc.Get("S.Options.Validation.Folder");
            FocusFolderRequested?.Invoke();
            return;
        }
        // The rows are taken once here, so filter changes during the await do not alter this
        // batch.
        var rows = SelectedRows;
        if (rows.Count == 0) return;

        // The flag disables both add commands until the backend call ends, so the same batch
        // cannot be submitted twice.
        _adding = true;
        RaiseAddCommands();
        try
        {
            var requests = rows.Select(r => BuildRequest(r)).ToList();
            var added = await _backend.AddAsync(requests, queueId, start).ConfigureAwait(true);
            // Any added download raises Added; zero added shows a warning instead.
            if (added > 0)
                Added?.Invoke();
            else
                ShowMessage(InfoBarSeverity.Warning, () => Loc.Get("S.Grabber.NothingAdded"), null);
        }
        finally
        {
            _adding = false;
            RaiseAddCommands();
        }
    }

    #endregion

    #region Messages

    private void ShowMessage(InfoBarSeverity severity, Func<string> title, Func<string?>? text)
    {
        // The title and body are kept as delegates so OnLanguageChanged can rebuild them in the
        // new language.
        _messageTitleText = title;
        _messageBodyText = text;
        MessageSeverity = severity;
        MessageTitle = title();
        MessageText = text?.Invoke();
    }

    private void ShowUnexpected(Exception ex)
    {
        // Passed to each AsyncCommand; the details go to the log, and the user sees a generic
        // message.
        Log.Error("Link grabber action failed", ex);
        ShowMessage(InfoBarSeverity.Error, () => Loc.Get("S.Error.Unknown"), null);
    }

    #endregion

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Rows, categories and queues refresh their own localized texts; the remaining texts are
        // rebuilt below.
        foreach (var row in Rows)
            row.Refresh();
        foreach (var option in CategoryOptions)
            option.Refresh();
        foreach (var option in Queues)
            option.Refresh();
        Raise(nameof(CountText), nameof(EmptyText), nameof(SourceText));
        // Each error text is re-read only while it is shown, so a language change never brings
        // back a cleared error.
        if (_regexError is not null)
            RegexError = Loc.Get("S.Grabber.RegexInvalid");
        if (_addressError is not null)
            AddressError = Loc.Get("S.Grabber.InvalidAddress");
        if (_folderError is not null)
            FolderError = Loc.Get("S.Options.Validation.Folder");
        if (_scanStatusText is not null)
            ScanStatus = _scanStatusText();
        if (_messageTitleText is not null)
        {
            MessageTitle = _messageTitleText();
            MessageText = _messageBodyText?.Invoke();
        }
    }

    /// <summary>
    /// Cancels the running scan and all probes and unhooks the language and row events; a second
    /// call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _scanCts?.Cancel();
        _probeCts.Cancel();
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        foreach (var row in Rows)
        {
            row.CheckedChanged -= OnRowChecked;
        }
    }

    private readonly IGrabberBackend _backend;
    private readonly ISettingsShell _shell;
    private readonly GrabberRequest _request;
    private CancellationTokenSource? _scanCts;
    private string _pageUrl;
    private bool _followLinks;
    private bool _isScanning, _hasScanned, _lastScanFailed;
    private string? _scanStatus;
    /// <summary>
    /// -1 marks progress as indeterminate until the first report.
    /// </summary>
    private double _scanProgress = -1;
    private Func<string>? _scanStatusText, _messageTitleText;
    private Func<string?>? _messageBodyText;
    private string? _messageTitle, _messageText;
    private InfoBarSeverity _messageSeverity;

    private GrabberKindFilter _kind = GrabberKindFilter.AllFiles;
    private ExtensionOption _extension;
    private string _filterText = "";
    private bool _useRegex;
    private Regex? _regex;
    private string? _regexError;
    private double _minSizeKb;

    private CategoryOption _category;
    private string _saveFolder = "";
    private string? _addressError, _folderError;
    private bool _adding;

    private bool _disposed;
    private int _visibleCount, _selectedCount;
    /// <summary>
    /// Limits concurrent size probes to ProbeConcurrency.
    /// </summary>
    private readonly SemaphoreSlim _probeSlots = new(ProbeConcurrency);
    /// <summary>
    /// Probes waiting for a slot, keyed by row, so ShowingRows can cancel one when its row leaves
    /// view.
    /// </summary>
    private readonly Dictionary<GrabbedRow, CancellationTokenSource> _queuedProbes = new();
    /// <summary>
    /// The parent of every probe's linked source; ResetProbes replaces it on each scan.
    /// </summary>
    private CancellationTokenSource _probeCts = new();
    private bool _sameSiteOnly = true;
    private const int ProbeConcurrency = 4;
    /// <summary>
    /// The base page given to each new row; null when the links came without a parseable page URL.
    /// </summary>
    private Uri? _startPage;
}
