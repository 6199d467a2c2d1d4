using System;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The registration page: what the user is licensed to do, what their key gets them next, and the one
/// place a license key is entered or taken back.
/// </summary>
public sealed class RegistrationViewModel : ViewModelBase, IDisposable
{
    /// <summary>With this much of the trial left the page stops being an invitation.</summary>
    public const int TrialWarningDays = 5;

    private readonly ILicenseBackend _license;
    private readonly ISettingsShell _shell;
    private readonly UiContext _ui = new();
    private readonly Func<DateTime> _utcNow;
    private LicenseInfo _info;

    private string _key = "";
    private string? _messageTitle;
    private string? _messageText;
    private InfoBarSeverity _messageSeverity;
    private bool _disposed;

    public RegistrationViewModel(ILicenseBackend license, ISettingsShell shell, Func<DateTime>? utcNow = null)
    {
        _license = license;
        _shell = shell;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        _info = SafeCurrent();

        ActivateCommand = new RelayCommand(Activate, () => !string.IsNullOrWhiteSpace(_key));
        DeactivateCommand = new RelayCommand(Deactivate, () => IsLicensed);
        BuyCommand = new RelayCommand(() => _shell.OpenUrl(PricingUrl), () => CanBuy);

        _license.Changed += OnChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>Where the pricing lives: a named section on the product's website.</summary>
    public static string PricingUrl => ProductFeatures.WebsiteUrl.TrimEnd('/') + "/#pricing";

    public event Action? Activated;

    /// <summary>Offering a purchase only makes sense when there is somewhere to send the user to, and no point at all once they are licensed.</summary>
    public bool CanBuy => !IsLicensed && ProductFeatures.HasWebsite;

    // -- What the user is licensed to do --------------------------------------------------

    public LicenseState State => _info.State;
    public bool IsTrial => _info.State == LicenseState.Trial;
    public bool IsExpired => _info.State == LicenseState.TrialExpired;
    public bool IsLicensed => _info.State == LicenseState.Licensed;

    /// <summary>A licensed install has nothing to enter; the key box is hidden rather than disabled.</summary>
    public bool CanEnterKey => !IsLicensed;

    public int TrialDaysLeft => _info.TrialDaysLeft;
    public int TrialDays => 30;

    /// <summary>0.0–1.0, so the bar shrinks as the trial runs out.</summary>
    public double TrialRemaining => Math.Clamp((double)_info.TrialDaysLeft / Math.Max(1, TrialDays), 0, 1);

    /// <summary>Last few days: the page flips from inviting to asking.</summary>
    public bool IsTrialEnding => IsTrial && TrialDaysLeft <= TrialWarningDays;

    public string TrialHintText => Loc.Get(IsTrialEnding ? "S.Registration.EndingSoon" : "S.Options.About.TrialHint");

    /// <summary>With nothing to enter and somewhere to send the user, Buy is the page's one primary button; key entry stays available below it.</summary>
    public bool IsBuyPrimary => (IsExpired || IsTrialEnding) && string.IsNullOrWhiteSpace(_key);

    public string HeadlineText => State switch
    {
        LicenseState.Trial => Loc.Get("S.Registration.FreeTrial"),
        LicenseState.TrialExpired => Loc.Get("S.License.TrialExpired"),
        LicenseState.Licensed => Loc.Get("S.Options.About.Licensed"),
        _ => Loc.Get("S.Registration.FreeTrial"),
    };

    /// <summary>The line under the headline: how much trial is left, or a thank-you once licensed.</summary>
    public string SummaryText => State switch
    {
        LicenseState.Trial => Loc.Format("S.Registration.DaysLeft", _info.TrialDaysLeft, TrialDays),
        LicenseState.TrialExpired => Loc.Get("S.License.TrialEndedBody"),
        LicenseState.Licensed => Loc.Get("S.Registration.ThankYou"),
        _ => Loc.Format("S.Registration.DaysLeft", _info.TrialDaysLeft, TrialDays),
    };

    public string? LicensedTo => _info.LicensedTo;
    /// <summary>Shown on its own line, under the owner's name; absent when the license predates having one.</summary>
    public string? Email => string.IsNullOrWhiteSpace(_info.Email) ? null : _info.Email;
    public string EditionText => LicenseTexts.Edition(_info) ?? "";
    public string ValidityText => LicenseTexts.Validity(_info);

    // -- Entering a key --------------------------------------------------------------------

    public string Key
    {
        get => _key;
        set
        {
            if (!Set(ref _key, value ?? "")) return;
            Raise(nameof(IsBuyPrimary));
            // An error about what was typed is gone the moment it is typed again.
            if (_messageSeverity == InfoBarSeverity.Error) DismissMessage();
            ((RelayCommand)ActivateCommand).RaiseCanExecuteChanged();
        }
    }

    // -- The result of whatever was just done ----------------------------------------------

    public string? MessageTitle { get => _messageTitle; private set { if (Set(ref _messageTitle, value)) Raise(nameof(HasMessage)); } }
    public string? MessageText { get => _messageText; private set => Set(ref _messageText, value); }
    public InfoBarSeverity MessageSeverity { get => _messageSeverity; private set => Set(ref _messageSeverity, value); }

    /// <summary>Whether there is a message to show; dismissing it is how the message goes away.</summary>
    public bool HasMessage => _messageTitle is not null;

    public void DismissMessage() => MessageTitle = null;

    public ICommand ActivateCommand { get; }
    public ICommand DeactivateCommand { get; }
    public ICommand BuyCommand { get; }

    private void Activate()
    {
        var key = _key.Trim();
        if (key.Length == 0) return;

        LicenseKeyCheck check;
        try { check = _license.Verify(key); }
        catch (Exception ex)
        {
            Log.Warn("Checking a license key failed", ex);
            Show(InfoBarSeverity.Error, Loc.Get("S.Registration.InvalidTitle"), Loc.Get("S.License.Invalid"));
            return;
        }

        if (!check.IsValid)
        {
            Show(InfoBarSeverity.Error, Loc.Get("S.Registration.InvalidTitle"), Describe(check.Error));
            return;
        }

        string? refusal;
        try { refusal = _license.Activate(key); }
        catch (Exception ex)
        {
            Log.Error("Activating the license failed", ex);
            refusal = ex.Message;
        }

        if (refusal is not null)
        {
            Log.Info("License activation was refused by the license service");

            if (check.Payload.ExpiresAtUtc is { } expires && expires <= _utcNow())
            {
                Show(InfoBarSeverity.Error, Loc.Get("S.License.Expired"),
                    Loc.Format("S.Registration.ExpiredOn", Loc.Date(expires)));
                return;
            }

            Show(InfoBarSeverity.Error, Loc.Get("S.Registration.InvalidTitle"), Loc.Get("S.Registration.ActivateFailed"));
            return;
        }

        _key = "";
        Raise(nameof(Key));
        DismissMessage();
        Refresh();

        Activated?.Invoke();
    }

    private void Deactivate()
    {
        if (!_shell.Confirm(Loc.Get("S.License.Deactivate"), Loc.Get("S.Registration.DeactivateConfirm"),
            Loc.Get("S.Registration.DeactivateButton"), destructive: true))
        {
            return;
        }

        try { _license.Deactivate(); }
        catch (Exception ex)
        {
            Log.Error("Removing the license failed", ex);
            Show(InfoBarSeverity.Error, Loc.Get("S.Registration.DeactivateFailed"), null);
            return;
        }

        Refresh();
        Show(InfoBarSeverity.Informational, Loc.Get("S.Registration.Deactivated"), null);
    }

    /// <summary>
    /// Only the three things a user can do about it are said; anything else is "invalid".
    /// </summary>
    public static string Describe(LicenseKeyError error) => error switch
    {
        LicenseKeyError.Empty => Loc.Get("S.Registration.Error.Empty"),
        LicenseKeyError.NotAKey => Loc.Format("S.Registration.Error.NotAKey", "PELBEZO-"),
        LicenseKeyError.Malformed => Loc.Get("S.Registration.Error.Malformed"),
        _ => Loc.Get("S.License.Invalid"),
    };

    private void Show(InfoBarSeverity severity, string? title, string? text)
    {
        MessageSeverity = severity;
        MessageTitle = title;
        MessageText = text;
    }

    private LicenseInfo SafeCurrent()
    {
        try { return _license.Current; }
        catch (Exception ex)
        {
            Log.Error("Reading the license state failed", ex);
            return new LicenseInfo { State = LicenseState.Trial, TrialDaysLeft = TrialDays };
        }
    }

    private void Refresh()
    {
        _info = SafeCurrent();

        RaiseAll();
        ((RelayCommand)DeactivateCommand).RaiseCanExecuteChanged();
        ((RelayCommand)BuyCommand).RaiseCanExecuteChanged();
    }

    private void OnChanged(LicenseInfo info)
    {
        if (_disposed) return;
        _ui.Run(() => { if (!_disposed) Refresh(); });
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        RaiseAll();
        // The text of a validation error was fixed when it was shown.
        if (_messageSeverity == InfoBarSeverity.Error) DismissMessage();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _license.Changed -= OnChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }
}
