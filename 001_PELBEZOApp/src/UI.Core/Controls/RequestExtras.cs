using Pelbezo.App.Localization;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
///     The referrer, cookies, user agent and site sign-in a download may
///     need, shown collapsed under the Add download dialog's address box.
/// </summary>
public sealed class RequestExtras : ViewModelBase, ISignInFields
{
    private string _referrer = "";
    private string _cookies = "";
    private string _userAgent = "";
    private string _userName = "";
    private string _password = "";
    private bool _isExpanded;
    private bool _useAuthorization;
    private bool _validationRequested;

    /// <summary>
    ///     Raised when the referrer or sign-in fields are edited, so the page
    ///     knows to re-check its address.
    /// </summary>
    public event EventHandler? Changed;

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    public string Referrer
    {
        get => _referrer;
        set
        {
            if (Set(ref _referrer, value ?? "")) OnFieldChanged();
        }
    }

    public string Cookies { get => _cookies; set => Set(ref _cookies, value ?? ""); }

    public string UserAgent { get => _userAgent; set => Set(ref _userAgent, value ?? ""); }

    public bool UseAuthorization
    {
        get => _useAuthorization;
        set
        {
            if (Set(ref _useAuthorization, value)) OnFieldChanged();
        }
    }

    public string UserName
    {
        get => _userName;
        set
        {
            if (Set(ref _userName, value ?? "")) OnFieldChanged();
        }
    }

    public string Password { get => _password; set => _password = value ?? ""; }

    /// <summary>
    ///     The referrer box is only checked once it has something in it: an
    ///     empty one means no referrer, which is a choice.
    /// </summary>
    public string? ReferrerError =>
        _validationRequested && !string.IsNullOrWhiteSpace(Referrer) && !DownloadUrl.IsValidPage(Referrer)
            ? Loc.Get("S.Dl.AddUrl.InvalidReferrer")
            : null;

    public string? UserNameError =>
        _validationRequested && UseAuthorization && string.IsNullOrWhiteSpace(UserName)
            ? Loc.Get("S.Dl.AddUrl.UserRequired")
            : null;

    public bool HasReferrerError => ReferrerError is not null;
    public bool HasUserNameError => UserNameError is not null;

    /// <summary>
    ///     The first of the fields that fail its check, for opening Advanced
    ///     and moving the keyboard focus to it.
    /// </summary>
    public string? FirstInvalidField =>
        HasReferrerError ? nameof(Referrer)
        : HasUserNameError ? nameof(UserName)
        : null;

    public bool Validate()
    {
        _validationRequested = true;
        RaiseValidation();
        if (FirstInvalidField is null) return true;
        IsExpanded = true;
        return false;
    }

    /// <summary>
    ///     Writes the fields into the request. A referrer that was left out
    ///     stays out.
    /// </summary>
    public void ApplyTo(NewDownloadRequest request)
        => ApplyTo(request, Referrer, Cookies, UserAgent,
            UseAuthorization && !string.IsNullOrWhiteSpace(UserName), UserName.Trim(), Password);

    /// <summary>
    ///     The same fields, for the dialog that sends one download a request.
    ///     Sign-in runs to the right place: an FTP site takes it in the
    ///     address, everything else as an Authorization header.
    /// </summary>
    public static void ApplyTo(NewDownloadRequest request, string referrer, string cookies,
        string userAgent, bool signIn, string user, string password)
    {
        if (!string.IsNullOrWhiteSpace(referrer)) request.Referrer = referrer.Trim();
        if (DownloadUrl.CleanHeaderValue(cookies) is { } cookie) request.Cookies = cookie;
        if (DownloadUrl.CleanHeaderValue(userAgent) is { } agent) request.UserAgent = agent;
        if (!signIn || !DownloadUrl.TryNormalize(request.Url, out var address)) return;
        if (address!.Scheme == Uri.UriSchemeFtp)
        {
            request.Url = DownloadUrl.WithUserInfo(address, user, password).AbsoluteUri;
            return;
        }
        // A sign-in typed into the address is moved, not sent twice.
        if (!string.IsNullOrEmpty(address.UserInfo))
            request.Url = DownloadUrl.WithoutUserInfo(address).AbsoluteUri;
        // A case-insensitive copy, so the value a request already carried is
        // replaced rather than sent twice.
        request.Headers = new Dictionary<string, string>(
            request.Headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        {
            ["Authorization"] = DownloadUrl.BasicAuthorization(user, password)
        };
    }

    private void OnFieldChanged()
    {
        RaiseValidation();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseValidation()
    {
        Raise(nameof(ReferrerError), nameof(HasReferrerError), nameof(UserNameError), nameof(HasUserNameError));
    }
}
