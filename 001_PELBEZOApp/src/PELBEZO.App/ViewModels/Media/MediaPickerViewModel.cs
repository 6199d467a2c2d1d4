/*
 * Holds the picker's core state and wires its commands. The constructor decides from the address
 * whether the page is a playlist and starts in the loading state. StartAsync either asks for an
 * address, offering one from the clipboard, or calls LoadAsync. LoadAsync restarts the
 * cancellation token, clears all content, and picks stream, playlist or single loading after the
 * components are ready. Failures go through HandleFailure to an error factory, which is run again
 * on language changes, or to the captured streams. Sign-in fetches browser cookies through the
 * extension with a timeout, writes them to a file and loads again. Dispose cancels everything and
 * deletes cookie files once any running add has stopped.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// State and commands of the media picker. Everything that touches the clipboard
/// or opens a window goes through <see cref="PickerServices"/>.
/// </summary>
public sealed partial class MediaPickerViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Replaced by GoAsync for another page and by AdoptRequest for a newer request of the same
    /// page.
    /// </summary>
    private MediaPickerRequest _request;
    private readonly IMediaPickerBackend _backend;
    private readonly IThumbnailLoader _thumbnails;
    private readonly PickerServices _services;
    /// <summary>
    /// The context of the thread that built the picker; OnUi posts work back to it.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Cancelled only by Dispose. Every per-load token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    private PickerState _state;
    private PickerMode _mode;
    private PickerError? _error;
    /// <summary>
    /// Re-run on a language change, so the error text follows the new language.
    /// </summary>
    private Func<PickerError>? _errorFactory;
    private string _pageUrl;
    private string? _addressError;
    private bool _usedSignIn;
    /// <summary>
    /// The cookie file written by this picker's sign-in. It replaces the request's cookies and is
    /// deleted when replaced or on Dispose.
    /// </summary>
    private string? _ownedCookies;
    private bool _forcePlaylist;
    private string? _lastFailureDetail;
    /// <summary>
    /// Set when sign-in found no extension, so a retry tries the sign-in again.
    /// </summary>
    private bool _awaitingExtension;
    private bool _signInTurnedOn;

    /// <summary>
    /// True while the address box holds clipboard text that was not edited.
    /// </summary>
    private bool _addressFromClipboard;

    /// <summary>How long the picker waits for the extension to answer a sign-in request.</summary>
    internal TimeSpan SignInTimeout { get; set; } = TimeSpan.FromSeconds(25);

    public MediaPickerViewModel(MediaPickerRequest request,
        IMediaPickerBackend backend,
        IThumbnailLoader thumbnails,
        PickerServices? services = null)
    {
        _request = request;
        _backend = backend;
        _thumbnails = thumbnails;
        _services = services ?? new PickerServices();
        // Captured in the constructor, so OnUi can post to this thread later.
        _ui = SynchronizationContext.Current;
        _pageUrl = request.PageUrl?.Trim() ?? "";
        _addressText = _pageUrl;
        _siteName = MediaText.SiteName(_pageUrl);

        GoCommand = new AsyncRelayCommand(GoAsync, () => !string.IsNullOrWhiteSpace(AddressText));

        RetryCommand = new AsyncRelayCommand(RetryAsync);
        SignInCommand = new AsyncRelayCommand(SignInAsync, () => !IsBusy);
        ConnectExtensionCommand = new RelayCommand(() => _services.ShowExtensionHelp());
        SetUpCommand = new AsyncRelayCommand(RetryAsync);
        UseStreamsCommand = new RelayCommand(() => ShowStreams(true), () => HasStreams);
        OpenPageCommand = new RelayCommand(() => _services.OpenUrl(_pageUrl), () => IsWebAddress(_pageUrl));
        RegisterCommand = new RelayCommand(Register);
        CopyDetailsCommand = new RelayCommand(() =>
        {
            if (Error?.Detail is { } detail) _services.CopyText(detail);
        }, () => Error?.HasDetail == true);

        BrowseCommand = new RelayCommand(Browse);
        DownloadCommand = new AsyncRelayCommand(_ => DownloadAsync(start: true, queueId: null), _ => CanDownload);
        // A queue id passed as the command parameter wins; otherwise LaterQueueId chooses.
        DownloadLaterCommand = new AsyncRelayCommand(parameter => DownloadAsync(start: false, queueId: parameter as string ?? LaterQueueId()),
            _ => CanDownload);

        OpenPlaylistCommand = new AsyncRelayCommand(OpenPlaylistAsync);

        SelectAllCommand = new RelayCommand(() => SetAllChecked(true), () => PlaylistRows.Count > 0 && !IsAddingDownloads);
        SelectNoneCommand = new RelayCommand(() => SetAllChecked(false), () => PlaylistRows.Count > 0 && !IsAddingDownloads);
        InvertSelectionCommand = new RelayCommand(InvertChecked, () => PlaylistRows.Count > 0 && !IsAddingDownloads);
        ApplyRangeCommand = new RelayCommand(() => CheckRange(RangeFrom, RangeTo, exclusive: true),
            () => PlaylistRows.Count > 0);

        // Fields are set directly, before anything is bound.
        _queues = backend.Queues;
        _categories = backend.Categories;
        InitOptionsFromSettings();

        // Sets the initial mode and loading text without notifications; LoadAsync sets them again
        // when it runs.
        if (IsWebAddress(_pageUrl))
        {
            bool playlist = !MediaUrlClassifier.IsStreamManifestUrl(_pageUrl) &&
                            backend.IsPlaylistUrl(_pageUrl) && !backend.NamesSingleVideo(_pageUrl);
            _mode = playlist ? PickerMode.Playlist : PickerMode.Single;
            _state = PickerState.Loading;
            _loadingText = Loc.Format(playlist ? "S.Media.LoadingPlaylist" : "S.Media.Loading", _siteName);
        }

        // Unsubscribed in Dispose.
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    // ------------------------------------------------------------------ state

    private CancellationTokenSource _cts = new();

    public PickerState State
    {
        get => _state;
        private set
        {
            if (!Set(ref _state, value)) return;
            // An error restores the address box to the page that failed.
            if (value == PickerState.Error) SetAddressSilently(_pageUrl);
            Raise(nameof(IsAddress));
            Raise(nameof(IsLoading));
            Raise(nameof(IsReady));
            Raise(nameof(IsError));
            Raise(nameof(CanDownload));
            Raise(nameof(WindowTitle));
            Raise(nameof(HasInlineError));
            Raise(nameof(ShowDownloadButtons));
            Raise(nameof(IsCompact));
            Raise(nameof(CanFindFormats));
            // State gates many commands, so WPF re-queries them all.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public PickerMode Mode
    {
        get => _mode;
        private set
        {
            if (!Set(ref _mode, value)) return;
            Raise(nameof(IsSingle));
            Raise(nameof(IsPlaylist));
            Raise(nameof(IsStreams));
            Raise(nameof(WindowTitle));
            Raise(nameof(CanDownload));
            Raise(nameof(DownloadText));
        }
    }

    public bool IsAddress => State == PickerState.Address;
    /// <summary>The window is small: only the address bar and a status card.</summary>
    public bool IsCompact => State is PickerState.Address or PickerState.Error;
    public bool IsLoading => State == PickerState.Loading;
    public bool IsReady => State == PickerState.Ready;
    public bool IsError => State == PickerState.Error;
    public bool IsSingle => Mode == PickerMode.Single;
    public bool IsPlaylist => Mode == PickerMode.Playlist;
    public bool IsStreams => Mode == PickerMode.Streams;

    public string WindowTitle => State switch
    {
        PickerState.Address or PickerState.Error => Loc.Get("S.Media.TitlePage"),
        PickerState.Loading => Loc.Get(Mode == PickerMode.Playlist ? "S.Media.TitlePlaylist" : "S.Media.TitlePage"),
        _ => Mode switch
        {
            PickerMode.Playlist => Loc.Get("S.Media.TitlePlaylist"),
            PickerMode.Streams => Loc.Get("S.Media.TitleStreams"),
            _ => Loc.Get(VideoRows.Count == 0 && AudioRows.Count > 0 ? "S.Media.TitleAudio" : "S.Media.Title"),
        },
    };

    public bool ShowDownloadButtons => State is PickerState.Loading or PickerState.Ready;

    // ------------------------------------------------------------------ address

    public string PageUrl => _pageUrl;
    private string _siteName = "";
    public string SiteName { get => _siteName; private set => Set(ref _siteName, value); }

    private string _loadingText = "";
    public string LoadingText { get => _loadingText; private set => Set(ref _loadingText, value); }

    public ICommand GoCommand { get; }
    public ICommand RetryCommand { get; }
    public AsyncRelayCommand SignInCommand { get; }
    public ICommand ConnectExtensionCommand { get; }
    public ICommand SetUpCommand { get; }
    public ICommand UseStreamsCommand { get; }
    public ICommand OpenPageCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand CopyDetailsCommand { get; }
    public ICommand BrowseCommand { get; }
    public AsyncRelayCommand DownloadCommand { get; }
    public ICommand DownloadLaterCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SelectNoneCommand { get; }
    public ICommand InvertSelectionCommand { get; }
    public ICommand ApplyRangeCommand { get; }

    private string _addressText = "";
    /// <summary>The page the window currently works on; editable so a failed address can be corrected.</summary>
    public string AddressText
    {
        get => _addressText;
        set
        {
            // Set returns false for an unchanged value, which skips the clearing below.
            if (!Set(ref _addressText, value)) return;
            AddressError = null;
            // Editing the text ends the clipboard hint.
            if (_addressFromClipboard)
            {
                _addressFromClipboard = false;
                Raise(nameof(IsAddressFromClipboard));
            }
            Raise(nameof(CanFindFormats));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Restores the address after a failed load.</summary>
    private void SetAddressSilently(string text)
    {
        // Unlike the setter, this leaves the clipboard flag and command state alone.
        if (!Set(ref _addressText, text)) return;
        AddressError = null;
        Raise(nameof(CanFindFormats));
    }

    public bool IsAddressFromClipboard => _addressFromClipboard;
    /// <summary>
    /// In the error state, finding formats is offered only when the address was edited away from
    /// the page that failed; otherwise Retry reloads it.
    /// </summary>
    public bool CanFindFormats => State == PickerState.Address ||
        (State == PickerState.Error && !string.Equals(AddressText.Trim(), _pageUrl, StringComparison.Ordinal));

    /// <summary>Why the typed text is not an address; shown under the field.</summary>
    public string? AddressError
    {
        get => _addressError;
        private set
        {
            if (Set(ref _addressError, value)) Raise(nameof(HasAddressError));
        }
    }
    public bool HasAddressError => _addressError is not null;

    private Task GoAsync()
    {
        string text = AddressText.Trim();
        // Text that is not an absolute http or https address stays in the box with a reason below
        // it.
        if (!IsWebAddress(text))
        {
            AddressError = Loc.Get("S.Media.Address.Invalid");
            return Task.CompletedTask;
        }
        // A different page drops the sign-in, forced playlist and extension wait of the old one.
        if (!string.Equals(text, _pageUrl, StringComparison.Ordinal))
        {
            // Keeps the browser identity, cookies and preferences but drops the title, referrer,
            // streams and format ids of the old page.
            if (_pageUrl.Length > 0) _request = ForOtherPage(_request, text);
            _usedSignIn = false;
            _forcePlaylist = false;
            _awaitingExtension = false;
        }
        _pageUrl = text;
        SiteName = MediaText.SiteName(text);
        Raise(nameof(PageUrl));
        Raise(nameof(HasStreams));
        return LoadAsync();
    }

    private static MediaPickerRequest ForOtherPage(MediaPickerRequest r, string url) => new()
    {
        PageUrl = url,
        UserAgent = r.UserAgent,
        CookiesFile = r.CookiesFile,
        AudioOnly = r.AudioOnly,
        PreferredQuality = r.PreferredQuality,
        Source = r.Source,
        Headers = r.Headers,
        AddDownload = r.AddDownload,
        ShowProgressWindow = r.ShowProgressWindow,
        Closed = r.Closed,
    };
    /// <summary>
    /// While the picker shows an error, takes over the browser identity and cookies of a
    /// newer request for the same page and loads again.
    /// </summary>
    public bool AdoptRequest(MediaPickerRequest newer)
    {
        ArgumentNullException.ThrowIfNull(newer);
        // Only a picker showing an error takes over a newer request.
        if (_disposed || State != PickerState.Error) return false;

        var old = _request;
        // The old cookie file is deleted only when the newer request brings a different one.
        if (newer.CookiesFile is not null &&
            !string.Equals(newer.CookiesFile, old.CookiesFile, StringComparison.OrdinalIgnoreCase))
            _backend.DeleteCookies(old.CookiesFile);

        _request = new MediaPickerRequest
        {
            PageUrl = old.PageUrl,
            Title = newer.Title ?? old.Title,
            Referrer = newer.Referrer ?? old.Referrer,
            UserAgent = newer.UserAgent ?? old.UserAgent,
            CookiesFile = newer.CookiesFile ?? old.CookiesFile,
            // The older streams are kept only when the newer request brought none.
            Streams = newer.Streams is { Count: > 0 } fresh ? fresh : old.Streams,
            AudioOnly = old.AudioOnly,
            PreferredQuality = old.PreferredQuality,
            Source = old.Source,
            VideoFormatId = old.VideoFormatId,
            AudioFormatId = old.AudioFormatId,
            Container = old.Container,
            QualityLabel = old.QualityLabel,
            Headers = newer.Headers ?? old.Headers,
            AddDownload = old.AddDownload,
            ShowProgressWindow = old.ShowProgressWindow,
            Closed = old.Closed,
        };
        // New cookies make the next failure count as not signed in.
        if (newer.CookiesFile is not null) _usedSignIn = false;
        Raise(nameof(HasStreams));
        // Not awaited; the caller only learns that the request was taken over.
        _ = LoadAsync();
        return true;
    }

    internal static bool IsWebAddress(string? text) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
        uri.Host.Length > 0;

    // ------------------------------------------------------------------ loading

    public Task StartAsync()
    {
        // Without a usable page the picker waits in the address state.
        if (!IsWebAddress(_pageUrl))
        {
            // The clipboard is read only when the box is empty, so typed text is never replaced.
            if (string.IsNullOrWhiteSpace(_addressText))
            {
                string? clipboard = null;
                try { clipboard = _services.ReadClipboardText()?.Trim(); }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException) { }
                if (IsWebAddress(clipboard))
                {
                    // The flag is set after the setter, because the setter clears it.
                    AddressText = clipboard!;
                    _addressFromClipboard = true;
                    Raise(nameof(IsAddressFromClipboard));
                }
            }
            State = PickerState.Address;
            return Task.CompletedTask;
        }
        return LoadAsync();
    }

    private Task RetryAsync()
    {
        // Order: an edited address is loaded as a new page, then a pending extension wait retries
        // the sign-in, then the same page is loaded again.
        if (CanFindFormats) return GoAsync();
        if (_awaitingExtension && _backend.CookieProvider is not null) return SignInAsync();
        return LoadAsync();
    }

    public ICommand OpenPlaylistCommand { get; }

    private async Task OpenPlaylistAsync()
    {
        // Stays set until GoAsync moves to another page, so later reloads keep listing the
        // playlist.
        _forcePlaylist = true;
        await LoadAsync();
    }

    internal async Task LoadAsync()
    {
        // Cancels the previous load; its late results are dropped by its own token.
        var ct = Restart();
        ClearError();
        _awaitingExtension = false;
        ResetContent();

        bool stream = MediaUrlClassifier.IsStreamManifestUrl(_pageUrl);
        // A stream manifest is never a playlist. Otherwise a forced playlist, or a playlist
        // address that names no single video.
        bool playlist = !stream && (_forcePlaylist || (_backend.IsPlaylistUrl(_pageUrl) && !_backend.NamesSingleVideo(_pageUrl)));

        if (stream)
        {
            ShowStreams(fallback: false);
            return;
        }

        Mode = playlist ? PickerMode.Playlist : PickerMode.Single;
        LoadingText = Loc.Format(playlist ? "S.Media.LoadingPlaylist" : "S.Media.Loading", SiteName);
        State = PickerState.Loading;
        Raise(nameof(HasPlaylistHint));

        try
        {
            // Started before the component check, so the merge helper may already be there when
            // the first download is added.
            _services.PrefetchMergeTool();

            // A check cut short by cancellation ends quietly; any other false shows the
            // missing-components error.
            if (!await _services.EnsureComponentsAsync(ct))
            {
                if (ct.IsCancellationRequested) return;
                ShowError(PickerError.ComponentsMissing);
                return;
            }

            if (playlist) await LoadPlaylistAsync(ct);
            else await LoadSingleAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A failure after cancellation belongs to an abandoned load and is not shown.
            if (ct.IsCancellationRequested) return;
            HandleFailure(ex);
        }
    }

    private CancellationToken Restart()
    {
        // The old source is cancelled and disposed before the new one replaces it.
        _cts.Cancel();
        _cts.Dispose();
        // Closing the window cancels the current operation; a restart inside it
        // must not undo that.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        return _cts.Token;
    }

    private MediaExtractOptions ExtractOptions(bool noPlaylist = true) => new()
    {
        CookiesFile = _ownedCookies ?? _request.CookiesFile,
        Referrer = _request.Referrer,
        NoPlaylist = noPlaylist,
    };

    private void HandleFailure(Exception ex)
    {
        // DownloadException failures are not logged here.
        if (ex is not DownloadException)
            Log.Warn("Reading media information failed", ex);

        // Captured: _usedSignIn may be reset before the error factory runs again.
        bool signedIn = _usedSignIn;
        var failure = PickerError.From(ex, SiteName, signedIn, HasStreams);
        // Kept so a later sign-in error can still show the failure's detail.
        _lastFailureDetail = failure.Detail;

        // yt-dlp not supporting the site at all leaves the sniffer as the only option.
        if (HasStreams && failure.Reason is MediaErrorReason.Unsupported or MediaErrorReason.NoFormats)
        {
            ShowStreams(fallback: true);
            return;
        }

        // Cleared once read, so only this error mentions that sign-in was turned on.
        bool turnedOn = _signInTurnedOn;
        _signInTurnedOn = false;
        ShowError(() => PickerError.From(ex, SiteName, signedIn, HasStreams, turnedOn));
    }

    private void ResetContent()
    {
        ResetSingle();
        ResetPlaylist();
        StreamRows.Clear();
        StreamsFallback = false;
    }

    private async Task SignInAsync()
    {
        var provider = _backend.CookieProvider;
        string? detail = Error?.Detail ?? _lastFailureDetail;
        // Without a connected extension the error asks for one, and a retry tries the sign-in
        // again.
        if (provider is null)
        {
            ShowError(() => PickerError.NoExtension(SiteName, detail));
            _awaitingExtension = true;
            return;
        }
        _awaitingExtension = false;

        IsBusy = true;
        BusyText = Loc.Format("S.Media.SignIn.Working", SiteName);
        IReadOnlyList<NetscapeCookie>? cookies;
        // The timeout source is linked to the lifetime, so closing the window also ends the wait.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
        {
            timeout.CancelAfter(SignInTimeout);
            try
            {
                // WaitAsync enforces the timeout even if the provider does not observe the token.
                cookies = await provider(_pageUrl, timeout.Token).WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"The browser extension did not answer the sign-in request within {SignInTimeout.TotalSeconds:0} s");
                cookies = null;
            }
            catch (Exception ex)
            {
                Log.Warn("Reading the browser cookies through the extension failed", ex);
                cookies = null;
            }
            finally { IsBusy = false; }
        }

        if (_disposed) return;
        // No cookies, or an empty list, means the site gets the no-cookies error.
        if (cookies is null or { Count: 0 })
        {
            ShowError(() => PickerError.NoCookies(SiteName, detail));
            return;
        }

        try
        {
            // The new file is written before the old one is deleted, so a write failure keeps the
            // old cookies.
            string path = _backend.WriteCookies(cookies);
            _backend.DeleteCookies(_ownedCookies);
            _ownedCookies = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Could not write the browser cookies", ex);
            ShowError(() => PickerError.From(MediaErrorReason.Generic, SiteName, false, HasStreams, detail));
            return;
        }

        // Turning on browser cookies is remembered, and the next outcome mentions it.
        if (!_backend.Media.UseBrowserCookies)
        {
            _backend.UpdateMedia(m => m.UseBrowserCookies = true);
            _signInTurnedOn = true;
        }
        _usedSignIn = true;

        // Reloads with the new cookies through ExtractOptions.
        await LoadAsync();
        // A clean success shows an inline notice and keeps the ready state; a failure has already
        // said so through HandleFailure.
        if (_signInTurnedOn && !_disposed && State == PickerState.Ready && Error is null)
            // A successful load after turning the setting on says so without leaving the ready state.
            ShowError(PickerError.SignInTurnedOn, errorState: false);
        _signInTurnedOn = false;
    }

    public void DismissInlineError()
    {
        if (HasInlineError) ClearError();
    }

    private void Register()
    {
        // Registration runs in its own window; the license is checked again afterwards.
        _services.ShowRegistration();
        // A successful registration clears the error without starting the extraction over.
        if (Error?.CanRegister == true && _backend.LicenseAllowsDownloads) ClearError();
    }

    // ------------------------------------------------------------------ thumbnails

    /// <summary>Cancellation returns null instead of throwing.</summary>
    private async Task<ImageSource?> LoadThumbnailAsync(string? url, CancellationToken ct)
    {
        // Cancellation gives null; other exceptions reach the caller.
        try { return await _thumbnails.LoadAsync(url, ct); }
        catch (OperationCanceledException) { return null; }
    }

    private void OnUi(Action action)
    {
        // Runs at once when there is no captured context or the caller is already on it. Posted
        // work is skipped if the picker was closed before it ran.
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => { if (!_disposed) action(); }, null);
    }

    /// <summary>Rebuilds every text that depends on the active language.</summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Rebuilds the rows and subtitles from the cached info, keeping the selection.
        if (_info is not null) ApplyInfo(_info, keepSelection: true);
        foreach (var tile in Entries) tile.RaiseCaption();
        foreach (var row in StreamRows) row.RaiseTexts();
        // The queue list keeps the selection by id.
        Queues = _backend.Queues;
        RefreshCategories();
        RebuildRules();
        RefreshPlaylistTexts();
        UpdateFreeSpaceText();
        // The current error is recreated in the new language from its factory.
        if (_errorFactory is not null) Error = _errorFactory();
        LoadingText = Loc.Format(IsPlaylist ? "S.Media.LoadingPlaylist" : "S.Media.Loading", SiteName);
        RaiseAll();
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        // Cancels the running extraction without waiting for it.
        _lifetime.Cancel();
        _cts.Cancel();
        // Both cookie paths are captured now, since the deletion may run later on another thread.
        var owned = _ownedCookies;
        var handed = _request.CookiesFile;
        // The Closed callback runs even when deleting a file throws.
        void Cleanup()
        {
            try
            {
                _backend.DeleteCookies(owned);
                _backend.DeleteCookies(handed);
            }
            finally { _request.Closed?.Invoke(); }
        }

        var task = _addTask;
        // While an add is still running, AddAll copies from the cookie source for each request.
        // Deletion therefore waits until the add task has finished.
        if (_isAddingDownloads && task is { IsCompleted: false })
            // The adding runs on; the cookie files are removed once it has stopped.
            task.ContinueWith(_ => Cleanup(), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        else
            Cleanup();
    }
}
