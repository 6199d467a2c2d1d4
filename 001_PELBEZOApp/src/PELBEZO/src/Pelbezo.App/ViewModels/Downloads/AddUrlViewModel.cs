/*
 * Holds the add-download dialog's fields and turns them into a NewDownloadRequest. The address is
 * prefilled from the given text or, failing that, from the clipboard. Each address change runs
 * TakeUserInfoFromUrl, which moves a user name and password found in the address into the sign-in
 * fields and strips them from the text. Those credentials are withdrawn again if the address moves
 * to another server. Errors stay hidden until TryAccept first sets _validationRequested, and after
 * that each relevant change re-raises the error properties. Accept closes the dialog through
 * Interaction on success; on failure it raises ValidationFailed with the first failing field.
 */
using Pelbezo.App.Localization;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// The add-URL dialog: the address, with a referrer, cookies, user agent and
/// sign-in under the advanced options.
/// </summary>
/// <remarks>
/// A user name with no password means none; without a user name it is not used
/// at all.
/// </remarks>
public sealed class AddUrlViewModel : ViewModelBase, ISignInFields
{
    private bool _isFromClipboard;
    private bool _validationRequested;
    private bool _isAdvancedExpanded;

    private bool _useAuthorization;
    /// <summary>
    /// True while the sign-in fields hold what TakeUserInfoFromUrl took from the address; typing a
    /// user name or password clears it, so a later server change leaves them alone.
    /// </summary>
    private bool _credentialsFromUrl;
    /// <summary>
    /// Scheme and authority the taken credentials came with, compared ignoring case.
    /// </summary>
    private string? _credentialsServer;

    /// <summary>
    /// Starts as NullInteraction so the commands can run before a view supplies a real one.
    /// </summary>
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    public AddUrlViewModel(IDownloadsServices services, string? prefillUrl)
    {
        if (!string.IsNullOrWhiteSpace(prefillUrl))
        {
            // The clipboard is only consulted when no prefill is given.
            _url = prefillUrl.Trim();
        }
        else
        {
            string? clipboardUrl = DownloadUrl.FromClipboard(services.GetClipboardText());
            if (clipboardUrl is not null)
            {
                _url = clipboardUrl;
                _isFromClipboard = true;
            }
        }

        // The starting address is written to _url directly, bypassing the Url setter, so the
        // user-info pass is run here by hand.
        TakeUserInfoFromUrl();

        OkCommand = new RelayCommand(Accept);
        CancelCommand = new RelayCommand(() => Interaction.Close(false));
    }

    public event EventHandler<string>? ValidationFailed;

    public RelayCommand OkCommand { get; }
    public RelayCommand CancelCommand { get; }
    public NewDownloadRequest? Result { get; private set; }

    // --- URL ---

    private string _url = "";
    public string Url
    {
        get => _url;
        set
        {
            // Set returns false for an unchanged value, and then nothing else runs.
            if (!Set(ref _url, value ?? ""))
            {
                return;
            }

            if (IsFromClipboard)
            {
                IsFromClipboard = false;
            }

            var removed = TakeUserInfoFromUrl();
            if (removed is { } span)
            {
                // Raised again because TakeUserInfoFromUrl rewrote _url after Set had already
                // notified.
                Raise(nameof(Url));
                UserInfoRemoved?.Invoke(this, span);
            }
            RaiseValidation();
        }
    }

    /// <summary>
    /// Start and length of the text taken out of the address, as TryRemoveUserInfo reports them.
    /// </summary>
    public event EventHandler<(int Start, int Length)>? UserInfoRemoved;

    public bool IsFromClipboard
    {
        get => _isFromClipboard;
        private set => Set(ref _isFromClipboard, value);
    }

    // --- advanced options ---

    public bool IsAdvancedExpanded
    {
        get => _isAdvancedExpanded;
        set => Set(ref _isAdvancedExpanded, value);
    }

    private string _referrer = "";
    public string Referrer
    {
        get => _referrer;
        // Only the referrer has a check, so only it revalidates; cookies and user agent just
        // notify.
        set { if (Set(ref _referrer, value ?? "")) RaiseValidation(); }
    }

    private string _cookies = "";
    public string Cookies
    {
        get => _cookies;
        set => Set(ref _cookies, value ?? "");
    }

    private string _userAgent = "";
    public string UserAgent
    {
        get => _userAgent;
        set => Set(ref _userAgent, value ?? "");
    }

    public bool UseAuthorization
    {
        get => _useAuthorization;
        set { if (Set(ref _useAuthorization, value)) RaiseValidation(); }
    }

    private string _userName = "";
    public string UserName
    {
        get => _userName;
        set
        {
            if (!Set(ref _userName, value ?? ""))
            {
                return;
            }

            // A typed user name belongs to the user, so it is no longer withdrawn when the server
            // changes.
            _credentialsFromUrl = false;
            RaiseValidation();
        }
    }

    private string _password = "";
    public string Password
    {
        get => _password;
        set
        {
            // No error depends on the password, so it raises no notification or validation.
            string v = value ?? "";
            if (v == _password)
            {
                return;
            }

            _password = v;
            _credentialsFromUrl = false;
        }
    }

    // --- validation ---

    public string? UrlError
    {
        get
        {
            // Errors stay null until the first OK, so an untouched dialog shows none.
            if (!_validationRequested)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(Url))
            {
                return Loc.Get("S.Dl.AddUrl.Empty");
            }

            return DownloadUrl.IsValid(Url) ? null : Loc.Get("S.AddUrl.Invalid");
        }
    }

    /// <summary>
    /// A blank referrer is allowed; only a non-blank one must pass IsValidPage.
    /// </summary>
    public string? ReferrerError =>
        _validationRequested && !string.IsNullOrWhiteSpace(Referrer) && !DownloadUrl.IsValidPage(Referrer)
            ? Loc.Get("S.Dl.AddUrl.InvalidReferrer")
            : null;

    /// <summary>
    /// The user name is required only while authorization is switched on.
    /// </summary>
    public string? UserNameError =>
        _validationRequested && UseAuthorization && string.IsNullOrWhiteSpace(UserName)
            ? Loc.Get("S.Dl.AddUrl.UserRequired")
            : null;

    public bool HasUrlError => UrlError is not null;
    public bool HasReferrerError => ReferrerError is not null;
    public bool HasUserNameError => UserNameError is not null;

    /// <summary>
    /// The first field that does not check out, top to bottom.
    /// </summary>
    public string? FirstInvalidField =>
        HasUrlError ? "Url" : HasReferrerError ? "Referrer" : HasUserNameError ? "UserName" : null;

    /// <summary>Checks the fields and builds the request. Reports whether it could.</summary>
    public bool TryAccept()
    {
        // Set before raising, so the view reads errors that are now visible.
        _validationRequested = true;
        RaiseValidation();

        if (FirstInvalidField is { } first)
        {
            // The referrer and user-name fields sit under the advanced options, which are expanded
            // so the error can be seen.
            if (first != nameof(Url))
            {
                IsAdvancedExpanded = true;
            }

            return false;
        }

        DownloadUrl.TryNormalize(Url, out Uri normalized);

        var request = new NewDownloadRequest { Url = normalized.OriginalString, Source = "ui" };

        // Sign-in needs both the switch and a non-blank name; otherwise the password is not used.
        bool auth = UseAuthorization && !string.IsNullOrWhiteSpace(UserName);
        // Without sign-in, any user info still in the normalized address is stripped from the
        // stored URL.
        if (!auth && !string.IsNullOrEmpty(normalized.UserInfo))
        {
            request.Url = DownloadUrl.WithoutUserInfo(normalized).AbsoluteUri;
        }

        // The user name is trimmed, while the password is passed exactly as typed.
        RequestExtras.ApplyTo(request, Referrer, Cookies, UserAgent, auth, UserName.Trim(), Password);
        Result = request;
        return true;
    }

    private void Accept()
    {
        if (TryAccept())
        {
            Interaction.Close(true);
        }
        else if (FirstInvalidField is { } first)
        {
            // The name is "Url", "Referrer" or "UserName", matching FirstInvalidField.
            ValidationFailed?.Invoke(this, first);
        }
    }

    /// <summary>
    /// A user name and a password given in the address bar - which is how a
    /// protected link is often given out. They are remembered, and the box is
    /// opened so their use is what the download asks for; the address left in the
    /// box is without them, the rest of the address intact.
    /// </summary>
    private (int Start, int Length)? TakeUserInfoFromUrl()
    {
        if (DownloadUrl.TryNormalize(_url, out Uri? uri) &&
            DownloadUrl.TryGetUserInfo(uri, out string? name, out string password))
        {
            // Backing fields are written directly, because the UserName and Password setters would
            // clear _credentialsFromUrl again.
            _credentialsFromUrl = true;
            _credentialsServer = ServerOf(uri!);

            _userName = name;
            _password = password;
            _useAuthorization = true;
            _isAdvancedExpanded = true;

            Raise(nameof(UserName), nameof(UseAuthorization),
                  nameof(IsAdvancedExpanded), nameof(PasswordFromUrl));

            // On success the tuple assigns the cleaned text to _url and yields the span; if
            // removal fails, _url is left as it was and null is returned.
            return DownloadUrl.TryRemoveUserInfo(_url, out string cleaned, out int start, out int length)
                ? (_url = cleaned, (start, length)).Item2 : null;
        }

        // Credentials that came from an address are withdrawn once the address no
        // longer points at the server they came with.
        if (_credentialsFromUrl && (uri is null || !string.Equals(ServerOf(uri), _credentialsServer, StringComparison.OrdinalIgnoreCase)))
        {
            // A null uri means the address no longer parses, which also withdraws the credentials.
            _credentialsFromUrl = false;
            _credentialsServer = null;

            _userName = "";
            _password = "";
            _useAuthorization = false;

            Raise(nameof(UserName), nameof(UseAuthorization), nameof(PasswordFromUrl));
        }

        return null;
    }

    private static string ServerOf(Uri uri) => uri.Scheme + "://" + uri.Authority;

    /// <summary>
    /// The password, or null when there is none.
    /// </summary>
    public string? PasswordFromUrl => _password.Length > 0 ? _password : null;

    /// <summary>
    /// All six error properties are raised together because each is recomputed from several fields.
    /// </summary>
    private void RaiseValidation() => Raise(nameof(UrlError), nameof(HasUrlError),
                                            nameof(ReferrerError), nameof(HasReferrerError),
                                            nameof(UserNameError), nameof(HasUserNameError));
}
