/*
 * Shows one download's properties and keeps the user's edits apart from the live item. The
 * constructor copies the editable fields from the item and, when a Basic Authorization header is
 * present, decodes it into the sign-in fields. The item's own figures follow the manager's
 * ItemChanged events, while the edits stay local until TryApply validates them and sends them as
 * one DownloadDetailsChange. Field errors stay hidden until OK, or Verify with unreadable checksum
 * text, turns validation on. Verify either compares the file against the normalized checksum or,
 * when the field is empty, computes a SHA-256 digest; disposal unsubscribes and cancels a running
 * verify.
 */
using System.Text;
using Pelbezo.App.Localization;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// One download's properties: where the file goes, its description, the request the server
/// sees, and the checksum it must match. The window stays open while the download runs, so the
/// figures follow the item; the edits go to the manager in one step on OK.
/// </summary>
public sealed class PropertiesViewModel : ViewModelBase, ISignInFields
{
    private readonly IDownloadsServices _services;
    /// <summary>
    /// Kept apart from _item because OnItemChanged replaces _item; events and the final update are
    /// matched by this id.
    /// </summary>
    private readonly Guid _id;
    private DownloadItem _item;
    private string _description;
    private string _referrer;
    private string _cookies;
    private string _userAgent;
    private bool _useAuthorization;
    private string _userName = "";
    private string _password = "";
    private string _checksum;
    /// <summary>
    /// Each error property returns null while this is false, so fields are not flagged while the
    /// user is still typing.
    /// </summary>
    private bool _validationRequested;
    private bool _isVerifying;
    private double _verifyProgress;
    private string? _verifyResult;
    private bool? _checksumMatches;
    /// <summary>
    /// Set only while a verify runs and cleared in its finally block, so every other use goes
    /// through ?.
    /// </summary>
    private CancellationTokenSource? _verifyCts;

    public PropertiesViewModel(IDownloadsServices services, DownloadItem item)
    {
        _services = services;
        _id = item.Id;
        _item = item;
        _description = item.Description ?? "";
        _referrer = item.Referrer ?? "";
        _cookies = item.Cookies ?? "";
        _userAgent = item.UserAgent ?? "";
        _checksum = item.ExpectedChecksum ?? "";
        // The null check on Value covers the case where there is no Authorization header; any
        // scheme other than Basic leaves UseAuthorization false.
        if (item.Headers is { } headers && headers.FirstOrDefault(h => h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).Value is { } auth
            && TryReadBasic(auth, out string user, out string password))
        {
            _useAuthorization = true;
            _userName = user;
            _password = password;
        }

        // The dialog closes only when TryApply accepts the fields; otherwise it stays open with
        // the errors now showing.
        OkCommand = new RelayCommand(() => { if (TryApply()) Interaction.Close(true); });
        CancelCommand = new RelayCommand(() => Interaction.Close(false));
        // IsVerifying's setter raises CanExecuteChanged on both verify commands, so they swap
        // enabled states as a run starts and ends.
        VerifyCommand = new AsyncRelayCommand(VerifyAsync, () => !IsVerifying);
        CancelVerifyCommand = new RelayCommand(() => _verifyCts?.Cancel(), () => IsVerifying);
        // Removed again in OnDisposed.
        _services.ItemChanged += OnItemChanged;
    }

    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    public RelayCommand OkCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand VerifyCommand { get; }
    public RelayCommand CancelVerifyCommand { get; }

    // --- the file ---

    public string FileName => _item.FileName;
    public string Folder => _item.SaveDirectory;
    public string FullPath => _item.FullPath;
    public string Url => DownloadUrl.MaskPassword(_item.Url);
    public string SizeText => DownloadText.Size(_item.TotalBytes);
    /// <summary>
    /// Two decimals, rounded down: 1,234 of 10,000 bytes shows 12.34%.
    /// </summary>
    public string DownloadedText => DownloadText.Downloaded(_item.CurrentDownloaded, _item.TotalBytes, 2);
    public string AddedText => _item.AddedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    public bool IsCompleted => _item.Status == DownloadStatus.Completed;

    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    // --- the request ---

    public string Referrer
    {
        get => _referrer;
        set { if (Set(ref _referrer, value ?? "")) RaiseValidation(); }
    }

    public string Cookies { get => _cookies; set => Set(ref _cookies, value ?? ""); }

    public string UserAgent { get => _userAgent; set => Set(ref _userAgent, value ?? ""); }

    public bool UseAuthorization
    {
        get => _useAuthorization;
        set { if (Set(ref _useAuthorization, value)) RaiseValidation(); }
    }

    public string UserName
    {
        get => _userName;
        set { if (Set(ref _userName, value ?? "")) RaiseValidation(); }
    }

    /// <summary>Fed by the window: a PasswordBox does not bind.</summary>
    public string Password { get => _password; set => _password = value ?? ""; }

    public string? ReferrerError =>
        _validationRequested && !string.IsNullOrWhiteSpace(Referrer) && !DownloadUrl.IsValidPage(Referrer)
            ? Loc.Get("S.Dl.AddUrl.InvalidReferrer") : null;

    public string? UserNameError =>
        _validationRequested && UseAuthorization && string.IsNullOrWhiteSpace(UserName)
            ? Loc.Get("S.Dl.AddUrl.UserRequired") : null;

    // --- the checksum ---

    /// <summary>"sha256:hex", or a bare digest whose length names the algorithm.</summary>
    public string Checksum
    {
        get => _checksum;
        set
        {
            if (!Set(ref _checksum, value ?? "")) return;
            // A new checksum drops the previous verdict, so a Match is never shown against text
            // that was not checked.
            ChecksumMatches = null;
            VerifyResult = null;
            RaiseValidation();
        }
    }

    public string? ChecksumError =>
        _validationRequested && !string.IsNullOrWhiteSpace(Checksum) && NormalizeChecksum(Checksum) is null
            ? Loc.Get("S.Dl.Props.InvalidChecksum") : null;

    /// <summary>Only a finished file can be hashed. Bound rather than put in the command's
    /// CanExecute: the item changes on the manager's threads.</summary>
    public bool CanVerify => IsCompleted;

    public bool IsVerifying
    {
        get => _isVerifying;
        private set { if (Set(ref _isVerifying, value)) { VerifyCommand.RaiseCanExecuteChanged(); CancelVerifyCommand.RaiseCanExecuteChanged(); } }
    }

    public double VerifyProgress { get => _verifyProgress; private set => Set(ref _verifyProgress, value); }

    /// <summary>The verdict, or the computed digest when no checksum was given.</summary>
    public string? VerifyResult { get => _verifyResult; private set => Set(ref _verifyResult, value); }

    /// <summary>null until a comparison has run.</summary>
    public bool? ChecksumMatches { get => _checksumMatches; private set => Set(ref _checksumMatches, value); }

    public string? FirstInvalidField =>
        ReferrerError is not null ? nameof(Referrer)
        : UserNameError is not null ? nameof(UserName)
        : ChecksumError is not null ? nameof(Checksum)
        : null;

    /// <summary>Checks the fields and hands every change to the manager at once.</summary>
    public bool TryApply()
    {
        // Turned on before raising, so the error properties now report and the view can show them.
        _validationRequested = true;
        RaiseValidation();
        if (FirstInvalidField is not null) return false;

        var change = new DownloadDetailsChange
        {
            Description = Description.Trim(),
            Referrer = Referrer.Trim(),
            Cookies = DownloadUrl.CleanHeaderValue(Cookies) ?? "",
            UserAgent = DownloadUrl.CleanHeaderValue(UserAgent) ?? "",
            ExpectedChecksum = NormalizeChecksum(Checksum) ?? "",
            // An empty name takes the sign-in away.
            Username = UseAuthorization ? UserName.Trim() : "",
            Password = UseAuthorization ? Password : null,
        };
        // Sent by id rather than through _item, which may already be a newer copy of the download.
        _services.UpdateDetails(_id, change);
        return true;
    }

    private async Task VerifyAsync()
    {
        // A new source for each run; the finally block disposes it.
        _verifyCts = new CancellationTokenSource();
        IsVerifying = true;
        VerifyResult = null;
        ChecksumMatches = null;
        // Progress<T> reports on the context it was created on, so VerifyProgress updates on the
        // caller's thread.
        var progress = new Progress<double>(p => VerifyProgress = p);
        try
        {
            // A readable digest is compared, an empty field makes a SHA-256 digest in the same
            // "sha256:hex" form the field accepts, and any other text just turns on validation so
            // ChecksumError appears.
            if (NormalizeChecksum(Checksum) is { } expected)
            {
                bool match = await _services.VerifyChecksumAsync(FullPath, expected, progress, _verifyCts.Token);
                ChecksumMatches = match;
                VerifyResult = Loc.Get(match ? "S.Dl.Props.Match" : "S.Dl.Props.Mismatch");
            }
            else if (string.IsNullOrWhiteSpace(Checksum))
            {
                VerifyResult = "sha256:" + await _services.ComputeChecksumAsync(FullPath, "SHA256", progress, _verifyCts.Token);
            }
            else
            {
                _validationRequested = true;
                RaiseValidation();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("The file could not be hashed", ex);
            VerifyResult = DownloadText.Error(ex);
        }
        finally
        {
            IsVerifying = false;
            _verifyCts.Dispose();
            _verifyCts = null;
        }
    }

    /// <summary>"algo:hex" in lower case, the algorithm taken from the digest's length when
    /// none is written; null when the text is not a digest.</summary>
    internal static string? NormalizeChecksum(string text)
    {
        // Whitespace is removed anywhere: "SHA-256: AB 12…" with 64 hex digits becomes
        // "sha256:ab12…" after lowering and removing the dash.
        string value = new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        int colon = value.IndexOf(':');
        string hex = (colon >= 0 ? value[(colon + 1)..] : value).ToLowerInvariant();
        // An empty digest, such as "sha256:" alone, or any non-hex character rejects the text.
        if (hex.Length == 0 || !hex.All(Uri.IsHexDigit)) return null;
        string? algorithm = colon >= 0 ? value[..colon].ToLowerInvariant().Replace("-", "") : hex.Length switch
        {
            32 => "md5",
            40 => "sha1",
            64 => "sha256",
            128 => "sha512",
            _ => null,
        };
        // A written algorithm must also match its length: "md5:" followed by 40 digits, or an
        // unknown name such as "crc32", gives -1 and so null.
        int expected = algorithm switch { "md5" => 32, "sha1" => 40, "sha256" => 64, "sha512" => 128, _ => -1 };
        return expected == hex.Length ? algorithm + ":" + hex : null;
    }

    private static bool TryReadBasic(string header, out string user, out string password)
    {
        user = password = "";
        // "Basic " is six characters, so the encoded part starts at index 6.
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Split at the first colon only, so a password may itself contain colons; malformed
            // base64 throws FormatException, which is caught below.
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            int colon = pair.IndexOf(':');
            if (colon < 0) return false;
            (user, password) = (pair[..colon], pair[(colon + 1)..]);
            return true;
        }
        catch (FormatException) { return false; }
    }

    private void OnItemChanged(DownloadItem item)
    {
        // The manager raises this for every download, so events for other items are ignored.
        if (item.Id != _id) return;
        _item = item;
        // Only the item-derived properties are raised; the edited fields are left alone, so the
        // user's unsaved changes are kept.
        Raise(nameof(FileName), nameof(Folder), nameof(FullPath), nameof(Url), nameof(SizeText),
              nameof(DownloadedText), nameof(IsCompleted), nameof(CanVerify));
    }

    private void RaiseValidation() =>
        Raise(nameof(ReferrerError), nameof(UserNameError), nameof(ChecksumError), nameof(FirstInvalidField));

    protected override void OnDisposed()
    {
        _services.ItemChanged -= OnItemChanged;
        // Stops a running verify; VerifyAsync's finally block then disposes the source.
        _verifyCts?.Cancel();
    }
}
