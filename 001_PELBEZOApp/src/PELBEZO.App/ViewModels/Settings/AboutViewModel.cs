/*
 * Gives the About window its texts and commands, reading the version, runtime and licence on every
 * get rather than storing them. The constructor subscribes to the licence backend's Changed and
 * the static LanguageChanged event, and both answer with RaiseAll so every bound text is read
 * again. Dispose must be called when the window closes: the static event otherwise holds the
 * handler and keeps this view model alive.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core;
using Pelbezo.Core.Licensing;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The About window: version, the runtime it runs on, and the licence or trial, kept current
/// while the window is open (a key entered from here changes it at once).
/// </summary>
public sealed class AboutViewModel : ViewModelBase, IDisposable
{
    private readonly ILicenseBackend _license;
    private readonly ISettingsShell _shell;

    public AboutViewModel(ILicenseBackend license, ISettingsShell shell, Action showRegistration, Action showNotices)
    {
        _license = license;
        _shell = shell;
        // When ProductFeatures.LicensingEnabled is false the command refuses Execute, and the
        // button greys out through RequerySuggested.
        RegistrationCommand = new RelayCommand(showRegistration, () => ProductFeatures.LicensingEnabled);
        NoticesCommand = new RelayCommand(showNotices);
        // The URL is read from ProductFeatures when the command runs, and the command is disabled
        // while HasWebsite is false.
        WebsiteCommand = new RelayCommand(() => _shell.OpenUrl(ProductFeatures.WebsiteUrl), () => HasWebsite);
        PrivacyCommand = new RelayCommand(() => _shell.OpenUrl(ProductFeatures.PrivacyUrl), () => HasPrivacyPolicy);
        _license.Changed += OnLicenseChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>".NET 10.0.0 · Microsoft Windows 10.0.22631 · X64", for support requests.</summary>
    public static string RuntimeDescription =>
        $"{RuntimeInformation.FrameworkDescription} · {RuntimeInformation.OSDescription} · {RuntimeInformation.ProcessArchitecture}";

    public string VersionText => Loc.Format("S.Options.Version", Product.Version);
    public string RuntimeText => RuntimeDescription;
    public bool ShowLicense => ProductFeatures.LicensingEnabled;
    public bool HasWebsite => ProductFeatures.HasWebsite;
    public bool HasPrivacyPolicy => ProductFeatures.HasPrivacyPolicy;
    public LicenseState LicenseState => _license.Current.State;
    public string LicenseText => AboutPage.Describe(_license.Current);

    /// <summary>Once the trial has ended, buying is the first thing to see.</summary>
    public bool IsRegistrationPrimary => LicenseState == LicenseState.Expired;

    /// <summary>
    /// Any state other than Expired or Valid, such as a running trial, falls to the trial hint.
    /// </summary>
    public string LicenseDetail => _license.Current.State switch
    {
        LicenseState.Expired => Loc.Get("S.License.TrialEndedBody"),
        LicenseState.Valid => LicenseTexts.Details(_license.Current),
        _ => Loc.Get("S.Options.About.TrialHint"),
    };

    public ICommand RegistrationCommand { get; }
    public ICommand NoticesCommand { get; }
    public ICommand WebsiteCommand { get; }
    public ICommand PrivacyCommand { get; }

    private void OnLicenseChanged(LicenseInfo _) => RaiseAll();

    private void OnLanguageChanged(object? sender, EventArgs e) => RaiseAll();

    /// <summary>
    /// Unhooks both handlers that the constructor added.
    /// </summary>
    public void Dispose()
    {
        _license.Changed -= OnLicenseChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }
}
