/*
 * Holds the view models behind the pages of the options dialog and the small item view models
 * their lists and chips bind to. Each page fills its fields from AppSettings in OnLoad and copies
 * them back in WriteTo; the connection and speed pages round and clamp on the way back. Edit
 * reports whether a value changed, and setters use that to raise only the dependent properties
 * that need re-reading. RefreshTexts re-raises text that comes from Loc so bound labels pick up
 * the current language. Work a page can't do itself, such as opening windows or checking for
 * updates, goes through OptionsActions, whose members may be null.
 */
using System.Linq;
using System.Windows.Input;
using Pelbezo.Core;
using Pelbezo.Core.Localization;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;
using Pelbezo.App.Localization;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// A value and a wording for it, shared by the pages that offer a fixed set of them. Value is
/// what's stored, so localising the label can never lose a setting to a typo.
/// </summary>
public sealed class Choice<T> : ViewModelBase
{
    /// <summary>
    /// Exactly one of these is set, depending on which factory built the choice. Label tries the
    /// key first and only uses the literal when there is no key.
    /// </summary>
    private readonly string? _labelKey;
    private readonly string? _literal;

    /// <summary>
    /// Private, so a choice is only made through Localized or Literal, which keeps the
    /// key-or-literal rule.
    /// </summary>
    private Choice(T value, string? labelKey, string? literal)
    {
        Value = value;
        _labelKey = labelKey;
        _literal = literal;
    }

    public static Choice<T> Localized(T value, string labelKey) => new(value, labelKey, null);
    public static Choice<T> Literal(T value, string label) => new(value, null, label);

    public T Value { get; }

    /// <summary>
    /// A key is looked up on every read, so the text follows the current language. A literal is not
    /// translated; under a right-to-left language it is wrapped with Loc.IsolateLtr so
    /// left-to-right text keeps its order, and a non-string result becomes "".
    /// </summary>
    public string Label => _labelKey is not null
            ? Loc.Get(_labelKey)
            : LocalizationManager.IsRightToLeft ? Loc.IsolateLtr(_literal ?? "") as string ?? "" : _literal ?? "";

    /// <summary>
    /// Called after the language changes, so bound controls read Label again.
    /// </summary>
    public void Refresh() => Raise(nameof(Label));

    /// <summary>
    /// Lets controls that show items by their text display the label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class GeneralPage : OptionsPage
{
    private bool _runAtStartup, _startInTray, _closeToTray, _monitorClipboard, _checkForUpdates;
    private AsyncCommand? _checkNow;

    public GeneralPage(OptionsViewModel owner)
        : base(owner, "general", "S.Options.Nav.General", "I.Settings") { }

    /// <summary>
    /// Raises CanStartInTray only when the value really changed, since that property reads the same
    /// field.
    /// </summary>
    public bool RunAtStartup { get => _runAtStartup; set { if (Edit(ref _runAtStartup, value)) Raise(nameof(CanStartInTray)); } }

    /// <summary>
    /// Gates the start-in-tray option: it has nothing to do without RunAtStartup.
    /// </summary>
    public bool CanStartInTray => _runAtStartup;
    public bool StartInTray { get => _startInTray; set => Edit(ref _startInTray, value); }
    public bool CloseToTray { get => _closeToTray; set => Edit(ref _closeToTray, value); }
    public bool MonitorClipboard { get => _monitorClipboard; set => Edit(ref _monitorClipboard, value); }
    public bool CheckForUpdates { get => _checkForUpdates; set => Edit(ref _checkForUpdates, value); }

    /// <summary>
    /// False when the host gave no update callback. The command's CanExecute uses this to stay
    /// disabled.
    /// </summary>
    public bool CanCheckNow => Owner.Actions.CheckForUpdates is not null;
    /// <summary>
    /// Created once on first use. If the callback is null when it runs, it completes at once
    /// instead of failing.
    /// </summary>
    public AsyncCommand CheckNowCommand => _checkNow ??= new AsyncCommand(
        () => Owner.Actions.CheckForUpdates?.Invoke() ?? Task.CompletedTask,
        () => CanCheckNow);

    protected override void OnLoad(AppSettings s)
    {
        var g = s.General;
        RunAtStartup = g.RunAtStartup;
        StartInTray = g.StartInTray;
        CloseToTray = g.CloseToTray;
        MonitorClipboard = g.MonitorClipboard;
        CheckForUpdates = g.CheckForUpdates;
    }

    public override void WriteTo(AppSettings s)
    {
        var g = s.General;
        g.RunAtStartup = RunAtStartup;
        g.StartInTray = StartInTray;
        g.CloseToTray = CloseToTray;
        g.MonitorClipboard = MonitorClipboard;
        g.CheckForUpdates = CheckForUpdates;
    }
}

public sealed class DownloadsPage : OptionsPage
{
    private bool _showFileInfo, _showProgress, _showComplete, _confirmDelete;
    private DuplicateAction _onDuplicate;

    public DownloadsPage(OptionsViewModel owner)
        : base(owner, "downloads", "S.Options.Nav.Downloads", "I.Download",
               ["dialogs", "duplicates"]) { }

    public bool ShowFileInfoDialog { get => _showFileInfo; set => Edit(ref _showFileInfo, value); }
    public bool ShowProgressWindow { get => _showProgress; set => Edit(ref _showProgress, value); }
    public bool ShowCompleteDialog { get => _showComplete; set => Edit(ref _showComplete, value); }
    public bool ConfirmDelete { get => _confirmDelete; set => Edit(ref _confirmDelete, value); }

    /// <summary>
    /// The three bool views all read _onDuplicate, so every change raises all of them and the radio
    /// buttons stay in step.
    /// </summary>
    public DuplicateAction OnDuplicate { get => _onDuplicate; set { if (Edit(ref _onDuplicate, value)) Raise(nameof(DuplicateAsk), nameof(DuplicateRename), nameof(DuplicateOverwrite)); } }

    /// <summary>
    /// Setting false does nothing. When a radio group unchecks one button, only the newly checked
    /// one changes the enum: picking Rename sets OnDuplicate to Rename, and DuplicateAsk then reads
    /// false.
    /// </summary>
    public bool DuplicateAsk { get => _onDuplicate == DuplicateAction.Ask; set { if (value) OnDuplicate = DuplicateAction.Ask; } }
    public bool DuplicateRename { get => _onDuplicate == DuplicateAction.Rename; set { if (value) OnDuplicate = DuplicateAction.Rename; } }
    public bool DuplicateOverwrite { get => _onDuplicate == DuplicateAction.Overwrite; set { if (value) OnDuplicate = DuplicateAction.Overwrite; } }

    protected override void OnLoad(AppSettings s)
    {
        var g = s.General;
        ShowFileInfoDialog = g.ShowFileInfoDialog;
        ShowProgressWindow = g.ShowProgressWindow;
        ShowCompleteDialog = g.ShowCompleteDialog;
        ConfirmDelete = g.ConfirmDelete;
        // The duplicate rule lives in the Save section, not General, so this page reads two
        // sections and WriteTo writes both.
        OnDuplicate = s.Save.OnDuplicate;
    }

    public override void WriteTo(AppSettings s)
    {
        var g = s.General;
        g.ShowFileInfoDialog = ShowFileInfoDialog;
        g.ShowProgressWindow = ShowProgressWindow;
        g.ShowCompleteDialog = ShowCompleteDialog;
        g.ConfirmDelete = ConfirmDelete;
        s.Save.OnDuplicate = OnDuplicate;
    }
}

public sealed class ConnectionPage : OptionsPage
{
    /// <summary>
    /// The upper bound WriteTo applies to both DefaultConnections and MaxConcurrentDownloads.
    /// </summary>
    public const int MaxConnections = 32;

    /// <summary>
    /// Held as doubles while editing and only rounded to whole numbers in WriteTo.
    /// </summary>
    private double _defaultConnections, _maxConcurrent, _retryCount, _retryDelay, _timeout, _minSegmentKb;
    private bool _allowHttpsToHttp;
    private string _userAgent = "";
    private RelayCommand? _resetUserAgent;

    public ConnectionPage(OptionsViewModel owner)
        : base(owner, "connection", "S.Options.Nav.Connection", "I.Signal",
               ["connections"]) { }

    public double DefaultConnections { get => _defaultConnections; set => Edit(ref _defaultConnections, value); }
    public double MaxConcurrentDownloads { get => _maxConcurrent; set => Edit(ref _maxConcurrent, value); }
    public double RetryCount { get => _retryCount; set => Edit(ref _retryCount, value); }
    public double RetryDelaySeconds { get => _retryDelay; set => Edit(ref _retryDelay, value); }
    public double TimeoutSeconds { get => _timeout; set => Edit(ref _timeout, value); }
    public double MinSegmentKb { get => _minSegmentKb; set => Edit(ref _minSegmentKb, value); }
    public bool AllowHttpsToHttp { get => _allowHttpsToHttp; set => Edit(ref _allowHttpsToHttp, value); }
    /// <summary>
    /// Null is stored as "", so Validate and WriteTo never see a null string.
    /// </summary>
    public string UserAgent { get => _userAgent; set => Edit(ref _userAgent, value ?? ""); }

    /// <summary>
    /// The reset value is whatever a new ConnectionSettings starts with, so it always matches the
    /// default used in WriteTo.
    /// </summary>
    public ICommand ResetUserAgentCommand => _resetUserAgent ??= new RelayCommand(
        () => UserAgent = new ConnectionSettings().UserAgent);

    protected override void OnLoad(AppSettings s)
    {
        var c = s.Connection;
        DefaultConnections = c.DefaultConnections;
        MaxConcurrentDownloads = c.MaxConcurrentDownloads;
        RetryCount = c.RetryCount;
        RetryDelaySeconds = c.RetryDelaySeconds;
        TimeoutSeconds = c.TimeoutSeconds;
        // Stored in bytes, shown in KB: 1048576 bytes loads as 1024, and 1500 bytes (1.46 KB)
        // loads as 1.
        MinSegmentKb = Math.Round(c.MinSegmentSize / 1024.0);
        AllowHttpsToHttp = c.AllowHttpsToHttpRedirect;
        UserAgent = c.UserAgent;
    }

    public override void WriteTo(AppSettings s)
    {
        var c = s.Connection;
        // Rounds, clamps, then casts. 40.6 rounds to 41, which clamps to 32. Math.Round rounds
        // halves to even, so 2.5 becomes 2.
        c.DefaultConnections = (int)Math.Clamp(Math.Round(DefaultConnections), 1, MaxConnections);
        c.MaxConcurrentDownloads = (int)Math.Clamp(Math.Round(MaxConcurrentDownloads), 1, MaxConnections);
        c.RetryCount = (int)Math.Clamp(Math.Round(RetryCount), 0, 1000);
        c.RetryDelaySeconds = (int)Math.Clamp(Math.Round(RetryDelaySeconds), 1, 600);
        c.TimeoutSeconds = (int)Math.Clamp(Math.Round(TimeoutSeconds), 5, 600);
        // Clamps in KB, then converts to bytes: 10 KB becomes 64, stored as 65536 bytes. The cap
        // of 65536 KB is 64 MB.
        c.MinSegmentSize = (long)Math.Clamp(Math.Round(MinSegmentKb), 64, 65536) * 1024;
        c.AllowHttpsToHttpRedirect = AllowHttpsToHttp;
        // A blank or whitespace entry falls back to the default agent. Anything else is stored
        // trimmed.
        c.UserAgent = string.IsNullOrWhiteSpace(UserAgent) ? new ConnectionSettings().UserAgent : UserAgent.Trim();
    }

    /// <summary>
    /// Checks the untrimmed text. Any control character, such as a tab or newline, adds an error
    /// tied to the UserAgent field.
    /// </summary>
    public override void Validate(List<string> errors)
    {
        // A header value can't contain control characters; catching it here in the dialog
        // beats every request failing later.
        if (UserAgent.Any(char.IsControl))
            AddFieldError(errors, nameof(UserAgent), Loc.Get("S.Options.Validation.UserAgent"));
    }
}

public sealed class SpeedLimiterPage : OptionsPage
{
    private bool _enabled;
    private double _limitKBps;
    private RelayCommand? _preset;
    private IReadOnlyList<SpeedPreset>? _presets;

    /// <summary>
    /// The upper bound in KB/s that WriteTo clamps the limit to.
    /// </summary>
    public const double MaxKBps = 1_000_000;

    /// <summary>The rates offered as chips above the slider, in KB/s.</summary>
    private static readonly double[] PresetValues = { 128, 512, 1024, 2048, 5120, 10240 };

    public SpeedLimiterPage(OptionsViewModel owner)
        : base(owner, "speedlimiter", "S.Options.Nav.SpeedLimiter", "I.SpeedLimiter",
               ["limiter", "speed"]) { }

    public bool Enabled { get => _enabled; set => Edit(ref _enabled, value); }

    /// <summary>
    /// Built once on first read. Each chip keeps a reference to this page so it can compare its
    /// rate with the current limit.
    /// </summary>
    public IReadOnlyList<SpeedPreset> Presets => _presets ??= PresetValues
        .Select(v => new SpeedPreset(this, v)).ToList();

    /// <summary>
    /// Ignores any parameter that isn't a SpeedPreset. Setting LimitKBps then refreshes the chips.
    /// </summary>
    public ICommand PresetCommand => _preset ??= new RelayCommand(p =>
    {
        if (p is SpeedPreset preset) LimitKBps = preset.KBps;
    });

    public double LimitKBps
    {
        get => _limitKBps;
        set
        {
            // Stops if nothing changed. Otherwise it re-raises LimitText and every chip's
            // IsSelected, so only the chip matching the new value shows as selected.
            if (!Edit(ref _limitKBps, value)) return;
            Raise(nameof(LimitText));
            foreach (var preset in Presets) preset.Refresh();
        }
    }

    /// <summary>
    /// The same figure as a byte rate, in the reader's language.
    /// </summary>
    public string LimitText => Loc.Format("S.Options.Limiter.AsRate", Format.Speed(Math.Max(1, _limitKBps) * 1024));

    protected override void OnLoad(AppSettings s)
    {
        Enabled = s.Connection.SpeedLimiterEnabled;
        // The setting is in bytes per second, with a floor of 1024, so 0 loads as 1 KB/s. 5242880
        // loads as 5120 and selects the 5 MB/s chip.
        LimitKBps = Math.Round(Math.Max(1024, s.Connection.GlobalSpeedLimit) / 1024.0);
    }

    public override void WriteTo(AppSettings s)
    {
        s.Connection.SpeedLimiterEnabled = Enabled;
        // Rounds and clamps to the range 1 to MaxKBps, then stores bytes: 0.4 rounds to 0, clamps
        // to 1, and is stored as 1024.
        s.Connection.GlobalSpeedLimit = (long)Math.Clamp(Math.Round(LimitKBps), 1, MaxKBps) * 1024;
    }

    /// <summary>
    /// LimitText is built through Loc.Format, so it must be re-raised along with the base texts.
    /// </summary>
    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        Raise(nameof(LimitText));
    }
}

/// <summary>One chip above the speed limit slider — a common rate, shown as the size it sets.</summary>
public sealed class SpeedPreset : ViewModelBase
{
    /// <summary>
    /// Selection isn't stored here. It is worked out each time from the page's current limit.
    /// </summary>
    private readonly SpeedLimiterPage _page;

    internal SpeedPreset(SpeedLimiterPage page, double kbps)
    {
        _page = page;
        KBps = kbps;
        // Set once through Describe and never translated: 5120 reads "5 MB/s", 512 reads "512
        // KB/s", and 1536 reads "1536 KB/s" because it is not a whole number of megabytes.
        Label = Describe(kbps);
    }

    public double KBps { get; }
    public string Label { get; }

    public bool IsSelected
    {
        // Allows a tolerance of half a KB/s, so a slider value of 1024.3 still selects the 1024
        // chip.
        get => Math.Abs(_page.LimitKBps - KBps) < 0.5;
        // Clearing a chip does nothing. Only selecting one moves the limit.
        set { if (value) _page.LimitKBps = KBps; }
    }

    /// <summary>
    /// Called by the page whenever the limit changes.
    /// </summary>
    internal void Refresh() => Raise(nameof(IsSelected));

    /// <summary>One number and one unit: whole megabytes as MB/s, anything else as KB/s.</summary>
    internal static string Describe(double kbps) => kbps >= 1024 && kbps % 1024 == 0
        ? (kbps / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB/s"
        : kbps.ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB/s";
}

/// <summary>
/// Maps the three toggles directly onto the Notifications section, with no conversion.
/// </summary>
public sealed class NotificationsPage : OptionsPage
{
    private bool _toastComplete, _toastError, _sound;

    public NotificationsPage(OptionsViewModel owner)
        : base(owner, "notifications", "S.Options.Nav.Notifications", "I.Bell",
               ["sounds"]) { }

    public bool ToastOnComplete { get => _toastComplete; set => Edit(ref _toastComplete, value); }
    public bool ToastOnError { get => _toastError; set => Edit(ref _toastError, value); }
    public bool SoundOnComplete { get => _sound; set => Edit(ref _sound, value); }

    protected override void OnLoad(AppSettings s)
    {
        ToastOnComplete = s.Notifications.ToastOnComplete;
        ToastOnError = s.Notifications.ToastOnError;
        SoundOnComplete = s.Notifications.SoundOnComplete;
    }

    public override void WriteTo(AppSettings s)
    {
        s.Notifications.ToastOnComplete = ToastOnComplete;
        s.Notifications.ToastOnError = ToastOnError;
        s.Notifications.SoundOnComplete = SoundOnComplete;
    }
}

/// <summary>
/// One entry in the language list. Code is "auto" or a BCP-47 code; the rest is presentation.
/// </summary>
public sealed class LanguageOption : ViewModelBase
{
    /// <summary>
    /// Only used for real languages. The "auto" entry computes its names from the currently
    /// resolved language instead.
    /// </summary>
    private readonly string? _nativeName, _englishName;
    private readonly bool _isRtl;

    public LanguageOption(string code, string? nativeName, string? englishName, string fontFamily, bool isRtl)
    {
        _nativeName = nativeName;
        _englishName = englishName;
        _isRtl = isRtl;
        Code = code;
        FontFamily = fontFamily;
    }

    /// <summary>
    /// Compared case-insensitively when AppearancePage loads the stored language.
    /// </summary>
    public string Code { get; }

    /// <summary>The language's own name — the readable list the user scans to find theirs.</summary>
    public string NativeName => Code == "auto" ? Loc.Get("S.Language.Auto") : _nativeName!;

    /// <summary>The same name in English, for the user who was pointed here and doesn't read it.</summary>
    public string SecondaryText => Code == "auto"
        ? Languages.Get(LocalizationManager.Resolve("auto")).NativeName
        : _englishName ?? "";

    public string FontFamily { get; }

    /// <summary>True for a language written right-to-left — the list sets its own direction from this.</summary>
    public bool IsRtl => Code == "auto" ? LocalizationManager.IsRightToLeft : _isRtl;

    /// <summary>
    /// Only the "auto" entry can be true here. For a real language the secondary text is its
    /// English name, which is left-to-right.
    /// </summary>
    public bool SecondaryIsRtl => Code == "auto" &&
        Languages.Get(LocalizationManager.Resolve("auto")).IsRtl;

    public override string ToString() => NativeName;

    /// <summary>
    /// All four properties can change for "auto" when the resolved language changes, so all are
    /// raised.
    /// </summary>
    public void Refresh() => Raise(nameof(NativeName), nameof(SecondaryText), nameof(IsRtl), nameof(SecondaryIsRtl));
}

public sealed class AppearancePage : OptionsPage
{
    /// <summary>
    /// "system" is the fallback for any stored or entered value other than light or dark.
    /// </summary>
    private string _theme = "system";
    private LanguageOption? _selectedLanguage;

    public AppearancePage(OptionsViewModel owner)
        : base(owner, "appearance", "S.Options.Nav.Appearance", "I.Contrast",
               ["theme", "language"])
    {
        // The "auto" entry comes first with an empty native name, since its visible text comes
        // from Loc.
        var options = new List<LanguageOption> { new("auto", "", null, "Segoe UI", false) };
        options.AddRange(Languages.All.Select(l => new LanguageOption(l.Code, l.NativeName, l.EnglishName, l.FontFamilyWithFallback, l.IsRtl)));
        LanguageOptions = new ZebraList<LanguageOption>(options);
    }

    /// <summary>Every language, in the order they ship. "auto" is first and is the default.</summary>
    public IReadOnlyList<LanguageOption> LanguageOptions { get; }

    public string Theme
    {
        get => _theme;
        set
        {
            // Any other value becomes "system", and the match is case-sensitive, so "Dark" also
            // becomes "system". The preview is applied only when the value actually changes.
            var v = value is "light" or "dark" ? value : "system";
            if (!Edit(ref _theme, v)) return;
            Raise(nameof(IsSystemTheme), nameof(IsLightTheme), nameof(IsDarkTheme));
            Owner.PreviewTheme(v);
        }
    }

    /// <summary>
    /// Radio-button views of Theme. Setting false does nothing, as with the duplicate options.
    /// </summary>
    public bool IsSystemTheme { get => _theme == "system"; set { if (value) Theme = "system"; } }
    public bool IsLightTheme { get => _theme == "light"; set { if (value) Theme = "light"; } }
    public bool IsDarkTheme { get => _theme == "dark"; set { if (value) Theme = "dark"; } }

    public LanguageOption? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // A null selection is ignored, so a list clearing its selection can't blank the
            // language. The preview runs only on a real change.
            if (value is null || !Edit(ref _selectedLanguage, value)) return;
            Owner.PreviewLanguage(value.Code);
        }
    }

    protected override void OnLoad(AppSettings s)
    {
        var theme = s.General.Theme;
        // Sets the fields directly, bypassing the setters, so loading neither previews a theme or
        // language nor raises change notifications.
        _theme = theme is "light" or "dark" ? s.General.Theme : "system";
        var code = Languages.Normalize(s.General.Language);
        // The stored code is normalised, then matched case-insensitively. An unknown code falls
        // back to the "auto" entry.
        _selectedLanguage = LanguageOptions.FirstOrDefault(o => string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? LanguageOptions[0];
    }

    public override void WriteTo(AppSettings s)
    {
        s.General.Theme = Theme;
        // A missing selection is saved as "auto".
        s.General.Language = SelectedLanguage?.Code ?? "auto";
    }

    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        // The language entries show text that depends on the current language, so each one
        // refreshes too.
        foreach (var o in LanguageOptions) o.Refresh();
    }
}

public sealed class AboutPage : OptionsPage
{
    /// <summary>
    /// Each command is created on first use and then reused.
    /// </summary>
    private RelayCommand? _registration, _website, _privacy, _notices;

    /// <summary>
    /// The search words are not localised: this page is the one a user searching for
    /// "license" is sent to.
    /// </summary>
    public AboutPage(OptionsViewModel owner)
        : base(owner, "about", "S.Options.Nav.About", "I.Info",
               ["license", "licence", "registration"]) { }

    public string VersionText => Loc.Format("S.Options.Version", Product.Version);
    public string RuntimeText => AboutViewModel.RuntimeDescription;

    /// <summary>
    /// Only for an edition whose product has a website or a privacy policy.
    /// </summary>
    public bool HasWebsite => ProductFeatures.HasWebsite;
    public bool HasPrivacyPolicy => ProductFeatures.HasPrivacyPolicy;

    /// <summary>
    /// Whether the account card the license rows sit on appears at all.
    /// </summary>
    public bool ShowLicense => ProductFeatures.LicensingEnabled;

    /// <summary>
    /// Whether the registration button gets the accent: once the trial has ended, the first
    /// thing the user needs to see is how to buy.
    /// </summary>
    public bool IsRegistrationPrimary => LicenseState == LicenseState.Expired;

    /// <summary>
    /// Read from the backend on every access and never cached, so re-raising it in RefreshTexts
    /// shows the current state.
    /// </summary>
    public LicenseState LicenseState => Owner.Backend.License.State;
    public string LicenseText => Describe(Owner.Backend.License);

    /// <summary>
    /// The edition and expiry for a valid license, or the trial wording otherwise.
    /// </summary>
    public string LicenseDetail
    {
        get
        {
            // Expired shows the trial-ended text, and Valid shows LicenseTexts.Details (the
            // edition and validity). Any other state shows the trial hint.
            var license = Owner.Backend.License;
            return license.State switch
            {
                LicenseState.Expired => Loc.Get("S.License.TrialEndedBody"),
                LicenseState.Valid => LicenseTexts.Details(license),
                _ => Loc.Get("S.Options.About.TrialHint"),
            };
        }
    }

    /// <summary>
    /// Runs RefreshTexts as soon as the callback returns, so a registration made there shows up on
    /// this page. It can only run when the host supplied the callback and licensing is enabled.
    /// </summary>
    public ICommand RegistrationCommand => _registration ??= new RelayCommand(() =>
    {
        Owner.Actions.ShowRegistration?.Invoke();
        RefreshTexts();
    }, () => Owner.Actions.ShowRegistration is not null && ProductFeatures.LicensingEnabled);

    /// <summary>
    /// Enabled only when the product has a website.
    /// </summary>
    public ICommand WebsiteCommand => _website ??= new RelayCommand(
        () => Owner.Shell.OpenUrl(ProductFeatures.WebsiteUrl), () => HasWebsite);

    /// <summary>
    /// Enabled only when the product has a privacy policy.
    /// </summary>
    public ICommand PrivacyCommand => _privacy ??= new RelayCommand(
        () => Owner.Shell.OpenUrl(ProductFeatures.PrivacyUrl), () => HasPrivacyPolicy);

    /// <summary>
    /// Disabled when the host gave no callback for the notices window.
    /// </summary>
    public ICommand NoticesCommand => _notices ??= new RelayCommand(
        () => Owner.Actions.ShowThirdPartyNotices?.Invoke(),
        () => Owner.Actions.ShowThirdPartyNotices is not null);

    /// <summary>Also used by AccountPage's balloon, so it works in either host.</summary>
    internal static string Describe(LicenseInfo info) => info.State switch
    {
        // A trial shows the days it has left rather than a date.
        LicenseState.Expired => Loc.Get("S.License.TrialExpired"),
        LicenseState.Valid => string.IsNullOrWhiteSpace(info.LicensedTo)
            ? Loc.Get("S.Options.About.Licensed")
            : Loc.Format("S.License.LicensedTo", info.LicensedTo),
        _ => Loc.Format("S.License.TrialBadge", info.TrialDaysLeft),
    };

    /// <summary>
    /// This page holds no settings, so loading and writing do nothing.
    /// </summary>
    protected override void OnLoad(AppSettings s) { }
    public override void WriteTo(AppSettings s) { }

    /// <summary>
    /// Refreshes every time the page is shown, since the license may have changed while the page
    /// was away.
    /// </summary>
    internal override void OnShown() => RefreshTexts();

    /// <summary>
    /// Raises every derived text and license property, because none of them cache their values.
    /// </summary>
    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        Raise(nameof(VersionText), nameof(RuntimeText), nameof(LicenseState), nameof(LicenseText),
              nameof(LicenseDetail), nameof(IsRegistrationPrimary));
    }
}

/// <summary>UI actions the page can't do itself — opening other windows, checking for updates.</summary>
public sealed class OptionsActions
{
    /// <summary>
    /// Each member may be null when the host doesn't offer that action. The pages check for null
    /// before enabling or invoking it.
    /// </summary>
    public Action? ShowRegistration { get; init; }
    public Action? ShowExtensionHelp { get; init; }
    public Action? ShowThirdPartyNotices { get; init; }
    public Func<Task>? CheckForUpdates { get; init; }
    public Func<CategoryEditorViewModel, bool>? EditCategory { get; init; }
}
