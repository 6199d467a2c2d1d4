using System.IO;


using Pelbezo.App.Localization;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
///     Gives a download a new address after its old one stopped working. The
///     partial file is kept, and the download continues against the new
///     address, typed in or caught from the browser.
/// </summary>
public sealed class RefreshAddressViewModel : ViewModelBase
{
    public RefreshAddressViewModel(IDownloadsServices services, DownloadItem item)
    {
        _services = services;
        _item = item;

        string? fromClipboard = DownloadUrl.FromClipboard(services.GetClipboardText());
        if (fromClipboard is not null && !string.Equals(fromClipboard, item.Url, StringComparison.Ordinal))
        {
            _newUrl = fromClipboard;
        }

        ApplyCommand = new RelayCommand(() => { if (TryApply()) Interaction.Close(true); }, () => !IsWaiting);
        WaitCommand = new AsyncRelayCommand(WaitForLinkAsync, () => !IsWaiting);
        StopWaitingCommand = new RelayCommand(StopWaiting, () => IsWaiting);
        CancelCommand = new RelayCommand(() => { StopWaiting(); Interaction.Close(false); });
    }

    public RelayCommand ApplyCommand { get; }
    public AsyncRelayCommand WaitCommand { get; }
    public RelayCommand StopWaitingCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    ///     The file name of the download whose address failed.
    /// </summary>
    public string FileName => _item.FileName;

    /// <summary>
    ///     The address the download used to carry, shown so one can tell which of
    ///     several downloads this dialog is for. The password is masked.
    /// </summary>
    public string CurrentUrl => DownloadUrl.MaskPassword(_item.Url);

    /// <summary>
    ///     The page the link was on, when the queue still remembers one.
    /// </summary>
    public string? Referrer =>
        string.IsNullOrWhiteSpace(_item.Referrer) ? null : _item.Referrer;

    public bool HasReferrer => Referrer is not null && DownloadUrl.IsValidPage(Referrer);

    /// <summary>
    ///     What a wanted address ought to deliver, for anyone pasting one in by hand.
    /// </summary>
    public string IdentityHint =>
        Loc.Format("S.Dl.Refresh.Identity", _item.FileName, DownloadText.Size(_item.TotalBytes));

    /// <summary>
    ///     Opening the page is the honest label only when there is a page to open;
    ///     otherwise the button just waits, and the caption says so.
    /// </summary>
    public string WaitButtonText =>
        Loc.Get(HasReferrer ? "S.Dl.Refresh.OpenAndWait" : "S.Dl.Refresh.Wait");

    private string _newUrl = "";
    public string NewUrl
    {
        get => _newUrl;
        set { if (Set(ref _newUrl, value ?? "")) Raise(nameof(NewUrlError), nameof(HasNewUrlError)); }
    }

    /// <summary>
    ///     Checks what can be checked without touching the network.
    /// </summary>
    public string? NewUrlError
    {
        get
        {
            if (!_validationRequested) return null;
            if (string.IsNullOrWhiteSpace(NewUrl)) return Loc.Get("S.Dl.AddUrl.Empty");
            if (!DownloadUrl.IsValid(NewUrl)) return Loc.Get("S.AddUrl.Invalid");
            string text = NewUrl.Trim();
            if (string.Equals(text, _item.Url, StringComparison.Ordinal))
                return Loc.Get("S.Dl.Refresh.SameAddress");
            // A link the engine already refused gets its own reason: it may well
            // be a well-formed address.
            if (string.Equals(text, _rejectedUrl, StringComparison.Ordinal))
                return Loc.Get("S.Dl.Refresh.Rejected");
            return null;
        }
    }

    public bool HasNewUrlError => NewUrlError is not null;

    /// <summary>
    ///     Whether to start the download once the new address is in place.
    /// </summary>
    private bool _resumeAfter = true;
    public bool ResumeAfter { get => _resumeAfter; set => Set(ref _resumeAfter, value); }

    public bool CanResume => _item.Status != DownloadStatus.Finished;

    private bool _isWaiting;

    /// <summary>
    ///     Whether a browser is being waited for right now. While it is, the
    ///     address box is locked.
    /// </summary>
    public bool IsWaiting
    {
        get => _isWaiting;
        private set
        {
            if (!Set(ref _isWaiting, value)) return;
            Raise(nameof(CanEdit));
            ApplyCommand.RaiseCanExecuteChanged();
            WaitCommand.RaiseCanExecuteChanged();
            StopWaitingCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEdit => !IsWaiting;

    private string? _status;
    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    ///     Whether this request names the download this dialog is about: the
    ///     same file name, or, when the download's size is known, the same size.
    /// </summary>
    public bool Matches(NewDownloadRequest request)
    {
        string? name = request.FileName;
        if (string.IsNullOrWhiteSpace(name)
            && DownloadUrl.TryNormalize(request.Url, out var web))
        {
            name = DownloadFileNames.FromUrl(web);
        }
        if (!string.IsNullOrWhiteSpace(name) && SameName(name, _item.FileName)) return true;
        if (_item.TotalBytes > 0) return request.KnownSize == _item.TotalBytes;
        return false;
    }

    /// <summary>
    ///     File names compare without their folders: a capture may carry a path
    ///     where this download keeps a bare name.
    /// </summary>
    private static bool SameName(string left, string right)
    {
        return string.Equals(Path.GetFileName(left.Trim()), Path.GetFileName(right.Trim()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     Opens the page the link was on and waits for a browser to report the
    ///     same download again. The page is opened only when one is known;
    ///     otherwise the user is given the window to go and request it
    ///     themselves.
    /// </summary>
    private async Task WaitForLinkAsync()
    {
        _waitCts?.Dispose();
        _waitCts = new CancellationTokenSource();
        var ct = _waitCts.Token;
        IsWaiting = true;
        Status = Loc.Get(HasReferrer ? "S.Dl.Refresh.WaitingOpened" : "S.Dl.Refresh.WaitingHint");
        try
        {
            if (HasReferrer) _services.OpenUrl(Referrer!);
            var captured = await _services.WaitForBrowserDownloadAsync(Matches, ct);
            if (captured is null || ct.IsCancellationRequested)
            {
                Status = null;
                return;
            }
            NewUrl = captured.Url;
            if (!Apply(captured.Url, captured.Cookies, captured.Referrer))
            {
                // The captured address was refused: show that in the address box
                // instead of closing the dialog.
                _rejectedUrl = captured.Url.Trim();
                _validationRequested = true;
                Status = null;
                Raise(nameof(NewUrlError), nameof(HasNewUrlError));
                return;
            }
            Log.Info("Download address refreshed from the browser");
            Interaction.Close(true);
        }
        finally
        {
            IsWaiting = false;
        }
    }

    private void StopWaiting()
    {
        if (!IsWaiting) return;
        _waitCts?.Cancel();
        Status = null;
    }

    protected override void OnDisposed()
    {
        _waitCts?.Cancel();
        _waitCts?.Dispose();
    }

    /// <summary>
    ///     Checks and applies the typed address.
    /// </summary>
    public bool TryApply()
    {
        _validationRequested = true;
        Raise(nameof(NewUrlError), nameof(HasNewUrlError));
        if (HasNewUrlError) return false;
        DownloadUrl.TryNormalize(NewUrl, out var web);
        if (Apply(web!.OriginalString, null, null)) return true;
        _rejectedUrl = NewUrl.Trim();
        Raise(nameof(NewUrlError), nameof(HasNewUrlError));
        return false;
    }

    /// <summary>
    ///     Saves the address, and starts the download again when asked to.
    /// </summary>
    private bool Apply(string url, string? cookies, string? referrer)
    {
        try { _services.UpdateAddress(_item.Id, url, cookies, referrer); }
        catch (ArgumentException ex)
        {
            Log.Info("New download address refused: " + ex.Message);
            return false;
        }
        if (ResumeAfter && CanResume)
        {
            var item = _services.Find(_item.Id);
            if (item is not null && item.CanStart) _services.Start(_item.Id);
        }
        return true;
    }

    private string? _rejectedUrl;
    private readonly IDownloadsServices _services;
    private readonly DownloadItem _item;
    private CancellationTokenSource? _waitCts;
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    private bool _validationRequested;
}
