using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// What happens when a download reaches PELBEZO: whether it may be added, what the user is asked first and
/// how media pages are handled. Every question is asked through <see cref="IAppUi"/>.
/// </summary>
internal sealed partial class DownloadFlowCore
{
    private readonly IDownloadManager _downloads;
    private readonly IQueueManager _queues;
    private readonly ILicenseService _license;
    private readonly IMediaService _media;
    private readonly SettingsService _settings;
    private readonly IAppUi _ui;
    private readonly AppPaths _paths;
    private readonly Func<Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>?> _cookies;

    /// <summary>
    /// The longest file name the duplicate prompt keeps on one line; longer names are left free to wrap.
    /// </summary>
    internal const int UnbrokenNameLength = 40;

    public DownloadFlowCore(IDownloadManager downloads, IQueueManager queues, ILicenseService license,
        IMediaService media, SettingsService settings, IAppUi ui, AppPaths paths,
        Func<Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>?> cookies)
    {
        _downloads = downloads;
        _queues = queues;
        _license = license;
        _media = media;
        _settings = settings;
        _ui = ui;
        _paths = paths;
        _cookies = cookies;
    }

    /// <summary>How long PELBEZO waits for the browser add-on to hand over its cookies.</summary>
    public static readonly TimeSpan CookieTimeout = TimeSpan.FromSeconds(3);

    // ------------------------------------------------------------------ downloads asked one at a time

    /// <summary>
    /// Adds a single requested download. A failure is logged and, unless <paramref name="silent"/> is set,
    /// reported to the user.
    /// </summary>
    public async Task<DownloadItem?> AddAsync(NewDownloadRequest request, Window? owner = null, bool silent = false,
        bool forceConfirmation = false, Action<DownloadItem>? beforeStart = null, bool showProgressWindow = true)
    {
        ArgumentNullException.ThrowIfNull(request);
        owner ??= _ui.MainWindow;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the error dialog
            // below needs.
            return await AddCoreAsync(request, owner, silent, forceConfirmation, beforeStart, showProgressWindow).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A simple download happens without asking anyone, so nothing above it catches this.
            Log.Error("Adding a download failed", ex);
            if (!silent && !_ui.IsHeadless)
            {
                // If showing the error fails too, that is only logged, so AddAsync still returns
                // null instead of throwing.
                try { Error(owner, Loc.Get("S.Flow.Error.UnexpectedTitle"), Loc.Get("S.Flow.Error.Unexpected")); }
                catch (Exception shown) { Log.Error("Reporting the failure failed", shown); }
            }
            return null;
        }
    }

    /// <summary>
    /// What <see cref="AddAsync"/> decides about an address while it is undecided: choose where to save it
    /// and when to start it, or download it exactly as it has always been downloaded. Split out of it so
    /// what each choice does stays whole enough to read.
    /// </summary>
    private async Task<DownloadItem?> AddCoreAsync(NewDownloadRequest request, Window? owner, bool silent, bool forceConfirmation, Action<DownloadItem>? beforeStart, bool showProgressWindow)
    {
        // The address is trimmed before anything checks it, so validation, lookups and the stored
        // download all see the same text.
        request.Url = request.Url?.Trim() ?? "";
        if (!IsValidAddress(request))
        {
            if (!silent) Error(owner, Loc.Get("S.Flow.Error.BadUrlTitle"), Loc.Get("S.Flow.Error.BadUrl"));
            Log.Warn("A download request without a valid address was refused");
            return null;
        }

        if (!_license.CanDownload)
        {
            // An expired trial adds nothing; the registration window says why.
            Log.Info("New download blocked: the trial has ended");
            _ui.ShowRegistration(owner);
            return null;
        }

        // A media download whose format has already been chosen is added as it is.
        if (request.Kind is DownloadKind.Media && request.Media is not null && !forceConfirmation)
            return AddChosenMedia(request, owner, silent, beforeStart, showProgressWindow);

        // A page is only known to be a media page from the browser add-on; typing one into the address bar
        // reaches PELBEZO as a plain HTTP download, so the address itself has to be checked here as well.
        bool mediaPage = request.Kind is DownloadKind.Media || _media.IsMediaPageUrl(request.Url);
        if (mediaPage)
        {
            var currentSettings = _settings.Current;
            if (!currentSettings.Media.AlwaysAskQuality && !forceConfirmation)
            {
                var chosen = AsDefaultMedia(request, currentSettings);
                // Media is never null here, because AsDefaultMedia always assigns it.
                chosen.Media!.CookiesFile = await BrowserCookiesFileAsync(request).ConfigureAwait(true);
                return AddChosenMedia(chosen, owner, silent, beforeStart, showProgressWindow);
            }
            // The picker adds whatever the user chooses on its own, so null is returned even when
            // something is added.
            await OpenMediaPickerAsync(request, beforeStart, showProgressWindow).ConfigureAwait(true);
            return null;
        }

        bool checkDuplicate = true;
        // Only a download the user is watching, or one that must be confirmed, is checked against the
        // addresses already listed.
        if (!silent || forceConfirmation)
        {
            switch (ResolveListedAddress(request, owner, out var existing, beforeStart, showProgressWindow))
            {
                case ListedAddress.UseListed: return existing;
                case ListedAddress.Cancel: return null;
                // Downloaded again as a second copy; the one already listed is kept as it is.
                case ListedAddress.DownloadAgain: checkDuplicate = false; break;
            }
        }

        var settings = _settings.Current;
        // This path never calls ResolveDuplicate. The file information window returns its own
        // Overwrite choice, and its Request may differ from the one passed in.
        if (forceConfirmation || (settings.General.ShowFileInfoDialog && !silent))
        {
            var result = await _ui.ShowFileInfoAsync(owner, request).ConfigureAwait(true);
            return result.Action switch
            {
                FileInfoAction.StartNow => Add(result.Request, start: true, overwrite: result.Overwrite, owner, silent, beforeStart, showProgressWindow),
                FileInfoAction.DownloadLater => Add(result.Request, start: false, overwrite: result.Overwrite, owner, silent, beforeStart, showProgressWindow),
                _ => null   // cancelled
            };
        }
        // After "Download again" the duplicate check is skipped and false is passed on, so a
        // second copy is kept beside the existing file.
        var duplicateAnswer = checkDuplicate ? ResolveDuplicate(request, owner, silent) : false;
        // A null answer adds nothing. Otherwise a request with a queue is added unstarted and left
        // for its queue to start.
        return duplicateAnswer is { } overwrite
            ? Add(request, start: request.QueueId is null, overwrite, owner, silent, beforeStart, showProgressWindow)
            : null;
    }

    // ------------------------------------------------------------------ a whole batch of addresses

    /// <summary>
    /// Adds every address of a batch at once without asking about each one: a batch asked about one at a
    /// time would be unusable. The duplicate setting still applies; only refused entries are reported.
    /// </summary>
    /// <returns>How many downloads were added.</returns>
    public Task<int> AddManyAsync(IReadOnlyList<NewDownloadRequest> requests, Window? owner, string? queueId, bool start)
    {
        ArgumentNullException.ThrowIfNull(requests);
        owner ??= _ui.MainWindow;
        if (requests.Count == 0) return Task.FromResult(0);
        if (!_license.CanDownload)
        {
            _ui.ShowRegistration(owner);
            return Task.FromResult(0);
        }

        var settings = _settings.Current;
        // In a batch, only the Overwrite setting overwrites. Any other setting, including asking,
        // keeps both, because nobody is asked.
        bool overwrite = settings.Save.OnDuplicate == DuplicateAction.Overwrite;
        int added = 0, refused = 0;
        // Media pages get the saved quality and container, the rest are added as they are, so a batch
        // cannot download what a single link is stopped from.
        foreach (var entry in requests)
        {
            // Null entries are skipped without being counted as refused.
            if (entry is null) continue;
            var candidate = entry;
            // The caller's request objects are changed in place: trimmed, given the queue, and
            // possibly turned into media requests.
            candidate.Url = candidate.Url?.Trim() ?? "";
            if (queueId is not null) candidate.QueueId = queueId;
            if (candidate.Kind is DownloadKind.Direct && _media.IsMediaPageUrl(candidate.Url))
                candidate = AsDefaultMedia(candidate, settings);
            if (!IsValidAddress(candidate))
            {
                refused++;
                continue;
            }
            try
            {
                // Entries with a queue are added unstarted; the queue itself is started once
                // below.
                _downloads.Add(candidate, start && candidate.QueueId is null, overwrite);
                added++;
            }
            catch (ArgumentException ex)
            {
                refused++;
                Log.Warn("A batch entry was refused: " + ex.Message);
            }
            catch (ObjectDisposedException)
            {
                // Refused entries are not reported here, and the count returned covers only what
                // was added before the close.
                return Task.FromResult(added);      // PELBEZO is closing; there is nothing left to add to
            }
        }

        // The queue is started only when something was actually added to it and it is not already
        // running.
        if (start && queueId is not null && added > 0 && !_queues.IsRunning(queueId))
            _queues.StartQueue(queueId);

        Log.Info($"Batch: {added} download(s) added, {refused} refused");
        if (refused > 0)
            _ui.ShowMessage(owner, Loc.Get("S.Flow.Batch.Title"), Loc.Format("S.Flow.Batch.Refused", refused, added), MessageKind.Warning, MessageButtons.Ok);
        return Task.FromResult(added);
    }

    // ------------------------------------------------------------------ already decided elsewhere

    private DownloadItem? AddChosenMedia(NewDownloadRequest request, Window? owner, bool silent, Action<DownloadItem>? beforeStart, bool showProgressWindow) =>
        Add(request, start: request.QueueId is null, overwrite: false, owner, silent, beforeStart, showProgressWindow);

    /// <summary>As <see cref="AddChosen"/>, but a download that cannot be added says so with a message box.</summary>
    private DownloadItem? Add(NewDownloadRequest request, bool start, bool overwrite, Window? owner, bool silent, Action<DownloadItem>? beforeStart, bool showProgressWindow)
    {
        DownloadItem item;
        try
        {
            item = AddRegistered(request, start, overwrite, beforeStart);
        }
        catch (ArgumentException ex)
        {
            Log.Warn("Download refused: " + ex.Message);
            if (!silent)
            {
                // The address is checked again only to choose the message; any other refusal is
                // reported as a bad folder.
                bool badUrl = !IsValidAddress(request);
                Error(owner, Loc.Get(badUrl ? "S.Flow.Error.BadUrlTitle" : "S.Flow.Error.BadFolderTitle"),
                      Loc.Get(badUrl ? "S.Flow.Error.BadUrl" : "S.Flow.Error.BadFolder"));
            }
            return null;
        }
        catch (ObjectDisposedException)
        {
            // PELBEZO is closing and the download manager has already stopped.
            return null;
        }
        Log.Info($"Download added from {request.Source} ({(start ? "started" : "not started")})");
        // The progress window opens only for a started download, and only when both the caller and
        // the setting allow it.
        if (start && showProgressWindow && _settings.Current.General.ShowProgressWindow)
            _ui.ShowProgress(item.Id);
        return item;
    }

    /// <summary>
    /// Adds a download whose name, folder and saving are already decided — this is the path the file
    /// information window and the media picker take when their user confirms.
    /// </summary>
    /// <returns>The download list's copy of the added download, or <c>null</c> if it cannot be added.</returns>
    public DownloadItem? AddChosen(NewDownloadRequest request, bool start, Action<DownloadItem>? beforeStart = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unlike AddAsync, this throws instead of showing the registration window.
        if (!_license.CanDownload)
            throw new InvalidOperationException("The trial has ended; no download can be added.");

        request.Url = request.Url?.Trim() ?? "";
        var item = AddRegistered(request, start, overwrite: false, beforeStart);
        Log.Info($"Download added from {request.Source} ({(start ? "started" : "not started")})");
        return item;
    }

    /// <summary>
    /// Adds a download to the list. With <paramref name="beforeStart"/> it is added unqueued and unstarted,
    /// handed to the callback, and only then moved to its queue (if that queue exists) and started.
    /// </summary>
    private DownloadItem AddRegistered(NewDownloadRequest request, bool start, bool overwrite, Action<DownloadItem>? beforeStart)
    {
        if (beforeStart is null)
            return _downloads.Add(request, start, overwrite);

        var queueId = request.QueueId;
        DownloadItem item;
        try
        {
            // The queue is cleared for the first add so the download cannot be queued or started
            // before the callback has seen it. The finally block puts the queue back even if Add
            // throws, so the caller's request keeps its queue either way.
            request.QueueId = null;
            item = _downloads.Add(request, start: false, overwrite);
        }
        finally
        {
            request.QueueId = queueId;
        }

        // The callback runs while the item is still unqueued and unstarted. The queue move and
        // start below happen only after it returns, and if it throws, neither happens.
        beforeStart(item);
        // A queue that no longer exists is ignored and the item stays unqueued, but it is still
        // started when asked.
        if (queueId is not null && _queues.Queues.Any(queue => queue.Id == queueId))
            _downloads.MoveToQueue(item.Id, queueId);
        if (start)
            _downloads.Start(item.Id);
        return item;
    }

    /// <summary>
    /// Keeps a download that arrived while PELBEZO was closing: it is added unstarted so it is there at the
    /// next start. Only the address is checked.
    /// </summary>
    internal DownloadItem? KeepForLater(NewDownloadRequest request)
    {
        try
        {
            request.Url = request.Url?.Trim() ?? "";
            if (!IsValidAddress(request)) return null;
            // No licence check is made here; the download is added unstarted.
            var item = _downloads.Add(request, start: false, overwrite: false);
            Log.Info($"Download from {request.Source} kept for the next start (PELBEZO was closing)");
            return item;
        }
        catch (Exception ex) when (ex is ArgumentException or ObjectDisposedException or InvalidOperationException)
        {
            Log.Warn("A download that arrived while PELBEZO was closing could not be kept", ex);
            return null;
        }
    }

    /// <summary>
    /// What to do when the target file already exists, given the option and, if it asks, the user's answer.
    /// <list type="bullet">
    /// <item><c>true</c> — overwrite the existing file.</item>
    /// <item><c>false</c> — keep both: add this one as a second copy and leave the other be.</item>
    /// <item><c>null</c> — the user closed the prompt; nothing is added.</item>
    /// </list>
    /// </summary>
    /// <param name="silent">true for a download nobody is watching.</param>
    internal bool? ResolveDuplicate(NewDownloadRequest request, Window? owner, bool silent)
    {
        // A download nobody is watching cannot ask, and a request without a file name has nothing to
        // compare.
        if (silent) return false;
        var action = _settings.Current.Save.OnDuplicate;
        if (action is DuplicateAction.Overwrite) return true;
        if (action is DuplicateAction.AddNew || string.IsNullOrWhiteSpace(request.FileName)) return false;

        string name, folder;
        try
        {
            name = Path.GetFileName(request.FileName.Trim());
            // A relative save folder is made absolute. Without one, the category folder is used,
            // and the category is derived from the name when the request has none.
            folder = !string.IsNullOrWhiteSpace(request.SaveDirectory)
                ? Path.GetFullPath(request.SaveDirectory)
                : _downloads.ResolveSaveDirectory(request.Category ?? _downloads.ResolveCategory(name));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        // A FileName ending in a separator gives an empty name, which cannot match a file.
        if (name.Length == 0 || !_downloads.TargetExists(folder, name)) return false;

        var answer = _ui.ShowMessage(owner,
            Loc.Get("S.Flow.Duplicate.Title"),
            Loc.Format("S.Flow.Duplicate.Message", BidiText.Embed(KeepTogether(name)), BidiText.Embed(folder)),
            MessageKind.Question, MessageButtons.YesNoCancel,
            yesButton: Loc.Get("S.Flow.Duplicate.KeepBoth"),
            noButton: Loc.Get("S.Flow.Duplicate.Replace"),
            checkBoxText: Loc.Get("S.Flow.Duplicate.DontAskAgain"));
        // The buttons are relabelled. Yes carries "Keep both" and means no overwrite; No carries
        // "Replace" and means overwrite. Swapping the labels without swapping this mapping would
        // replace files the user meant to keep.
        bool? overwrite = answer.Choice switch
        {
            MessageChoice.No => true,
            MessageChoice.Yes => false,
            _ => null                                   // dialog closed: nothing is added
        };
        // The answer is remembered only when a button was chosen and the box was ticked. Closing
        // the prompt with the box ticked changes no setting.
        if (overwrite is { } choice && answer.IsChecked)
        {
            _settings.Current.Save.OnDuplicate = choice ? DuplicateAction.Overwrite : DuplicateAction.AddNew;
            _settings.Save();
            Log.Info($"Existing file names: '{_settings.Current.Save.OnDuplicate}' from now on (chosen in the prompt)");
        }
        return overwrite;
    }

    /// <summary>
    /// A short file name with its spaces made non-breaking and a word joiner after each dash or slash, so
    /// the duplicate prompt shows it on one line. Longer names come back unchanged.
    /// </summary>
    internal static string KeepTogether(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > UnbrokenNameLength) return name ?? "";
        // The extra 4 is only an initial capacity; the builder grows when a name has more dashes
        // or slashes.
        var text = new StringBuilder(name.Length + 4);
        foreach (char ch in name)
        {
            text.Append(ch == ' ' ? '\u00A0' : ch);
            if (ch is '-' or '/' or '\\' or '\u2010' or '\u2013' or '\u2014')
                text.Append('\u2060');
        }
        return text.ToString();
    }

    /// <summary>
    /// Whether PELBEZO already lists this exact address. A deleted row only counts while its file is still
    /// on disk.
    /// </summary>
    private DownloadItem? FindListed(string url)
    {
        // A row that is not deleted wins over a deleted one.
        DownloadItem? deleted = null;
        foreach (var item in _downloads.Items)
        {
            // Only direct downloads are compared, so a media download of the same page never
            // counts as listed.
            if (item.Kind is not DownloadKind.Direct || !SameAddress(item.Url, url)) continue;
            if (item.Status is not DownloadStatus.Deleted) return item;
            // Only the first deleted row whose file still exists is kept. A deleted row whose file
            // is gone is skipped, and the search continues.
            deleted ??= FileExists(item) ? item : null;
        }
        return deleted;
    }

    private static bool FileExists(DownloadItem item)
    {
        // A name that will not fit the longest file name Windows can have is not a file there either, so it
        // cannot decide anything.
        try { return !string.IsNullOrEmpty(item.FileName) && !string.IsNullOrEmpty(item.SaveDirectory) && File.Exists(item.FullPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>Whether two addresses name the same web location; the fragment is not part of where something is.</summary>
    internal static bool SameAddress(string? a, string? b)
    {
        // Blank addresses never match, not even each other.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // When either side is not an absolute URI, the trimmed texts are compared exactly as
        // written.
        if (!Uri.TryCreate(a.Trim(), UriKind.Absolute, out var left) || !Uri.TryCreate(b.Trim(), UriKind.Absolute, out var right))
            return string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);
        // DNS is case-insensitive, so the comparison has to be too: an uppercase host must name the same
        // download.
        return string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
            && left.Port == right.Port
            && string.Equals(left.UserInfo, right.UserInfo, StringComparison.Ordinal)
            && string.Equals(left.PathAndQuery, right.PathAndQuery, StringComparison.Ordinal);
    }

    private async Task<string?> BrowserCookiesFileAsync(NewDownloadRequest request)
    {
        if (!_settings.Current.Media.UseBrowserCookies) return null;
        // A cookie header that came with the request is used as it is, and the browser add-on is
        // not asked.
        if (Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(request.Cookies))
            return TryWrite(() => NetscapeCookieWriter.WriteFromCookieHeader(_paths.CookiesDir, uri, request.Cookies!, "picker"));

        // The add-on may not be connected, in which case the provider is null and no cookies are
        // used.
        var provider = _cookies();
        return provider is null ? null : await FetchCookiesFileAsync(provider, request.Url).ConfigureAwait(true);
    }

    private async Task OpenMediaPickerAsync(NewDownloadRequest request, Action<DownloadItem>? beforeStart, bool showProgressWindow)
    {
        var settings = _settings.Current;
        var cookies = await BrowserCookiesFileAsync(request).ConfigureAwait(true);
        // With a callback to run before each download starts, the caller waits until the picker has closed.
        var closed = beforeStart is null ? null : new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.ShowMediaPicker(new MediaPickerRequest
        {
            PageUrl = request.Url,
            Title = request.Description,
            Referrer = request.Referrer,
            UserAgent = request.UserAgent,
            Headers = request.Headers,
            CookiesFile = cookies,
            // A request that already asked for audio only opens the picker on audio.
            PreferredQuality = request.Media?.AudioOnly == true ? "audio" : settings.Media.PreferredQuality,
            AudioOnly = request.Media?.AudioOnly == true,
            Source = request.Source,
            // With a callback, each choice is added here so the callback runs before it starts.
            AddDownload = beforeStart is null ? null : (chosen, start) => AddChosen(chosen, start, beforeStart),
            ShowProgressWindow = showProgressWindow,
            Closed = closed is null ? null : () => closed.TrySetResult(),
        });
        // Without a callback the picker is left open and this returns at once.
        if (closed is not null) await closed.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// The cookies the browser holds for a page, written out as a Netscape file for yt-dlp — or
    /// <c>null</c> when there are none or the browser does not answer within
    /// <see cref="CookieTimeout"/>. A slow browser must never hold the picker back.
    /// </summary>
    internal async Task<string?> FetchCookiesFileAsync(
        Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>> provider, string url)
    {
        // After the 3 seconds of CookieTimeout the token is cancelled. Any cancellation from the
        // provider is treated the same way: no cookies, and no error.
        using var timeout = new CancellationTokenSource(CookieTimeout);
        try
        {
            var cookies = await provider(url, timeout.Token).ConfigureAwait(true);
            if (cookies is not { Count: > 0 }) return null;
            Log.Info($"Using {cookies.Count} browser cookie(s) for a media page");
            return TryWrite(() => NetscapeCookieWriter.Write(_paths.CookiesDir, cookies, "picker"));
        }
        catch (OperationCanceledException)
        {
            Log.Info("The browser did not hand over its cookies in time; continuing without them");
            return null;
        }
    }

    private static string? TryWrite(Func<string> write)
    {
        try { return write(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Writing a cookies file failed", ex);
            return null;
        }
    }

    /// <summary>
    /// The same request object is changed and returned; no copy is made.
    /// </summary>
    private static NewDownloadRequest AsDefaultMedia(NewDownloadRequest request, AppSettings settings)
    {
        // A preferred quality of "audio", in any case, makes the download audio only.
        bool audioOnly = string.Equals(settings.Media.PreferredQuality, "audio", StringComparison.OrdinalIgnoreCase);
        var container = MediaQuality.NormalizeContainer(settings.Media.PreferredContainer);
        request.Kind = DownloadKind.Media;
        request.Media = new MediaRequest
        {
            PageUrl = request.Url,
            Title = request.Description,
            FormatSelector = MediaQuality.SelectorFor(settings.Media.PreferredQuality, container, audioOnly),
            Container = container,
            AudioOnly = audioOnly,
            AudioFormat = settings.Media.AudioFormat,
            AudioBitrateKbps = settings.Media.AudioBitrateKbps,
            EmbedThumbnail = settings.Media.EmbedThumbnail,
            EmbedMetadata = settings.Media.EmbedMetadata,
            EmbedSubtitles = settings.Media.EmbedSubtitles,
            SubtitleLanguages = settings.Media.EmbedSubtitles ? settings.Media.SubtitleLanguages.ToList() : new()
        };
        return request;
    }

    /// <summary>
    /// An address already in the list is offered instead of being added twice: a finished download is
    /// shown, an unfinished one resumed; "Download again" adds a second copy, and closing adds nothing.
    /// </summary>
    private ListedAddress ResolveListedAddress(NewDownloadRequest request, Window? owner, out DownloadItem? existing,
        Action<DownloadItem>? beforeStart, bool showProgressWindow)
    {
        existing = FindListed(request.Url);
        if (existing is null) return ListedAddress.NotListed;
        // Only a completed row is shown. Any other status, including a deleted row whose file
        // remains, is offered for resuming.
        bool completed = existing.Status == DownloadStatus.Completed;
        var answer = _ui.ShowMessage(owner,
            Loc.Get("S.Flow.Listed.Title"),
            Loc.Format("S.Flow.Listed.Message", BidiText.Embed(KeepTogether(existing.FileName))),
            MessageKind.Question, MessageButtons.YesNoCancel,
            yesButton: Loc.Get(completed ? "S.Flow.Listed.Show" : "S.Flow.Listed.Resume"),
            noButton: Loc.Get("S.Flow.Listed.DownloadAgain"));
        if (answer.Choice == MessageChoice.No) return ListedAddress.DownloadAgain;
        if (answer.Choice != MessageChoice.Yes) return ListedAddress.Cancel;
        if (completed)
        {
            _ui.ShowComplete(existing.Id);
            return ListedAddress.UseListed;
        }
        // The callback sees the listed item before it is started again.
        beforeStart?.Invoke(existing);
        _downloads.Start(existing.Id);
        if (showProgressWindow && _settings.Current.General.ShowProgressWindow)
            _ui.ShowProgress(existing.Id);
        return ListedAddress.UseListed;
    }

    /// <summary>
    /// NotListed lets the add go ahead with the duplicate check, DownloadAgain lets it go ahead
    /// without that check, UseListed returns the listed item, and Cancel adds nothing.
    /// </summary>
    internal enum ListedAddress
    {
        NotListed,
        DownloadAgain,
        UseListed,
        Cancel,
    }

    private static bool IsValidAddress(NewDownloadRequest request)
    {
        // A host is required, so addresses such as file or mailto ones are refused even when they
        // parse.
        bool valid = Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host);
        if (!valid) return false;
        return uri.Scheme is "http" or "https" or "ftp" && (uri.Scheme != "ftp" || request.Kind is DownloadKind.Direct);
    }

    private void Error(Window? owner, string title, string message) =>
        _ui.ShowMessage(owner, title, message, MessageKind.Error);
}
