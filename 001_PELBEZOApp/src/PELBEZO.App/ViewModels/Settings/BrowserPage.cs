/*
 * A settings page that loads browser-capture settings into bindable fields in OnLoad and writes
 * them back in WriteTo. The user can edit the file types, minimum size, excluded sites and the two
 * page-button toggles, and Validate reports file types that don't parse. The page also shows the
 * extension's connection state from the backend together with a native registration flag that is
 * checked lazily. From these two it derives the headline, the guidance text and which button is
 * primary. OnShown asks about registration until one check succeeds, and Register re-registers and
 * reports the outcome in an info message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
///   "Browser integration" — three things the user wires Pelbezo into the browser with: the
///   download hand-off, the page buttons, and the file‑type list that decides which clicks count
///   as a download.
/// </summary>
public sealed class BrowserPage : OptionsPage
{
    bool _captureEnabled, _showVideoButton, _showYouTubeButton;
    double _minSizeKb;
    string _fileTypesText = "";
    string _newSite = "";
    string? _selectedSite, _siteError;
    string? _messageTitle, _messageText;
    InfoBarSeverity _messageSeverity;
    bool? _registered;   //.null until asked; the page asks on first show.

    /// <summary>
    /// Commands are created on first access by their getters, so the null-conditional
    /// RaiseCanExecuteChanged calls below do nothing until the view has bound them.
    /// </summary>
    RelayCommand? _addSite, _removeSite, _resetTypes, _register, _help;

    public BrowserPage(OptionsViewModel owner) : base(owner, "browser", "S.Options.Nav.Browser", "I.Browser",
        "integration", "extension", "filetypes") { }

    public bool CaptureEnabled
    {
        get => _captureEnabled;
        set => Edit(ref _captureEnabled, value);
    }

    public bool ShowVideoButton
    {
        get => _showVideoButton;
        set => Edit(ref _showVideoButton, value);
    }

    public bool ShowYouTubeButton
    {
        get => _showYouTubeButton;
        set => Edit(ref _showYouTubeButton, value);
    }

    public string FileTypesText
    {
        get => _fileTypesText;
        set => Edit(ref _fileTypesText, value ?? "");
    }

    public double MinSizeKb
    {
        get => _minSizeKb;
        set => Edit(ref _minSizeKb, value);
    }

    public ObservableCollection<string> ExcludedSites { get; } = [];

    public string NewSite
    {
        get => _newSite;
        set
        {
            //.Clear the complaint as soon as the user edits the box, so the error never lingers on
            //.text that is no longer what it was about.
            if (Set(ref _newSite, value ?? "")) SiteError = null;
            // AddSiteCommand's can-execute reads _newSite, so it is re-evaluated on every
            // keystroke, even when Set reports no change.
            _addSite?.RaiseCanExecuteChanged();
        }
    }

    public string? SelectedSite
    {
        get => _selectedSite;
        set
        {
            Set(ref _selectedSite, value);
            _removeSite?.RaiseCanExecuteChanged();
        }
    }

    public string? SiteError
    {
        get => _siteError;
        private set
        {
            if (Set(ref _siteError, value)) Raise(nameof(HasSiteError));
        }
    }

    public bool HasSiteError => _siteError is not null;

    /// <summary>
    /// Enabled for any non-whitespace text; AddSite still decides whether the text is an acceptable
    /// host.
    /// </summary>
    public ICommand AddSiteCommand => _addSite ??= new RelayCommand(AddSite, () => !string.IsNullOrWhiteSpace(_newSite));

    public ICommand RemoveSiteCommand => _removeSite ??= new RelayCommand(p =>
    {
        // A string parameter wins over the selection, so a per-row button can remove its own entry
        // without selecting it first.
        if ((p as string ?? SelectedSite) is not { } site) return;
        var index = ExcludedSites.IndexOf(site);
        if (index < 0) return;
        ExcludedSites.RemoveAt(index);
        // Selection moves to the entry that took the removed one's place, or to the new last
        // entry. With three sites, removing index 0 selects the former second; removing index 2
        // gives Math.Min(2, 1) = 1, the new last.
        SelectedSite = ExcludedSites.Count == 0 ? null : ExcludedSites[Math.Min(index, ExcludedSites.Count - 1)];
        // Collection changes don't pass through a property setter, so the edit is flagged
        // explicitly.
        MarkEdited();
    }, p => (p as string ?? SelectedSite) is not null);

    /// <summary>
    /// The defaults come from a fresh CaptureSettings and are routed through the FileTypesText
    /// setter, like a user edit.
    /// </summary>
    public ICommand ResetFileTypesCommand => _resetTypes ??= new RelayCommand(() =>
        FileTypesText = SettingsValidation.JoinExtensions(new CaptureSettings().FileTypes));

    // --- Extension ----------------------------------------------------------------------

    public ExtensionConnectionState ExtensionState => Owner.Backend.Extension.State;

    /// <summary>Headline: what the user can tell just by looking. When the native host is missing
    ///   and the extension is not connected, the missing host is the headline.</summary>
    public string ExtensionStatusText => _registered == false && ExtensionState != ExtensionConnectionState.Connected
        ? Loc.Get("S.Options.Extension.HostMissingTitle")
        : ExtensionState switch
        {
            ExtensionConnectionState.Connected => Loc.Get("S.StatusBar.ExtensionConnected"),
            ExtensionConnectionState.Disconnected => Loc.Get("S.Options.Extension.Disconnected"),
            _ => Loc.Get("S.Options.Extension.NotInstalled")
        };

    /// <summary>
    /// Version and last contact are joined with a middle dot. Last contact is shown only while the
    /// extension is not connected, and the result is an empty string when neither is known.
    /// </summary>
    public string ExtensionDetailText
    {
        get
        {
            var parts = new List<string>();
            var ext = Owner.Backend.Extension;
            if (!string.IsNullOrWhiteSpace(ext.Version)) parts.Add(Loc.Format("S.Options.Version", ext.Version));
            if (ext.State != ExtensionConnectionState.Connected && ext.LastContactUtc is { } last)
                parts.Add(Loc.Format("S.Options.Extension.LastContact", Loc.DateTime(last)));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Guidance under the status row: what *this* state means and what to do. Empty when
    ///   there is nothing to do — the headline already said it.</summary>
    public string GuidanceText
    {
        get
        {
            // A known-missing host with a disconnected extension already fills the headline, so
            // guidance stays empty. With a connected extension the headline says connected, so the
            // host warning moves here. Null registration falls through to the state switch.
            if (_registered == false)
                return ExtensionState == ExtensionConnectionState.Connected
                    ? Loc.Get("S.Options.Extension.HostMissing")
                    : "";

            return ExtensionState switch
            {
                ExtensionConnectionState.Disconnected => Loc.Get("S.Options.Extension.DisconnectedHint"),
                ExtensionConnectionState.Connected => _registered == true
                    ? Loc.Get("S.Options.Extension.HostRegistered")
                    : "",
                _ => Loc.Get("S.Options.Extension.InstallHint")
            };
        }
    }

    /// <summary>
    /// Both flags are false while registration is unknown and the extension is installed.
    /// </summary>
    public bool IsRepairPrimary => _registered == false;
    public bool IsInstallPrimary => !IsRepairPrimary && ExtensionState == ExtensionConnectionState.NotInstalled;
    public bool IsExtensionConnected => ExtensionState == ExtensionConnectionState.Connected;

    public bool? IsBrowserConnectionRegistered
    {
        get => _registered;
        private set
        {
            // Raising only on a change keeps the four registration-dependent properties from
            // refreshing needlessly; the detail text and connection flag don't read _registered.
            if (!Set(ref _registered, value)) return;
            Raise(nameof(ExtensionStatusText), nameof(GuidanceText), nameof(IsRepairPrimary), nameof(IsInstallPrimary));
        }
    }

    public ICommand RegisterCommand => _register ??= new RelayCommand(Register);

    public ICommand InstallHelpCommand => _help ??= new RelayCommand(
        () => Owner.Actions.ShowExtensionHelp?.Invoke(),
        () => Owner.Actions.ShowExtensionHelp is not null);

    /// <summary>The message shows while a title is set.</summary>
    public string? MessageTitle
    {
        get => _messageTitle;
        private set
        {
            if (Set(ref _messageTitle, value)) Raise(nameof(HasMessage));
        }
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

    public bool HasMessage => _messageTitle is not null;

    /// <summary>The InfoBar's own close button.</summary>
    public void DismissMessage() => MessageTitle = null;

    void AddSite()
    {
        var site = _newSite.Trim().ToLowerInvariant();
        //.A URL is accepted on purpose: people paste what they copied; only its host is kept.
        if (site.StartsWith("http://", StringComparison.Ordinal)
            || site.StartsWith("https://", StringComparison.Ordinal))
             site = Uri.TryCreate(site, UriKind.Absolute, out var uri) ? uri.Host : site;

        if (!SettingsValidation.IsHostPattern(site))
        {
            SiteError = Loc.Get("S.Options.Validation.Site");
            return;
        }
        // Case-insensitive, because entries loaded from settings may not have been lowercased like
        // new ones.
        if (ExcludedSites.Contains(site, StringComparer.OrdinalIgnoreCase))
        {
            SiteError = Loc.Get("S.Options.Validation.SiteDuplicate");
            return;
        }

        ExcludedSites.Add(site);
        SelectedSite = site;
        // Going through the property clears the box, drops any SiteError and re-evaluates
        // AddSiteCommand in one step.
        NewSite = "";
        MarkEdited();
    }

    /// <summary>Asks the backend to (re)register the browser connection.</summary>
    void Register()
    {
        try
        {
            Owner.Backend.RegisterBrowserConnection();
            // The flag is set before the message so the headline, guidance and primary buttons
            // update along with it.
            IsBrowserConnectionRegistered = true;
            MessageSeverity = InfoBarSeverity.Success;
            MessageTitle = Loc.Get("S.Options.Extension.RegisterDone");
            MessageText = Loc.Get("S.Options.Extension.RegisterDoneBody");
        }
        catch (Exception ex)
        {
            Log.Error("Registering the browser connection failed", ex);
            // A failed registration marks the host as missing, which makes Repair the primary
            // action.
            IsBrowserConnectionRegistered = false;
            MessageSeverity = InfoBarSeverity.Error;
            MessageTitle = Loc.Get("S.Options.Extension.RegisterFailed");
            MessageText = Loc.Get("S.Options.Extension.RegisterFailedBody");
        }
    }

    /// <summary>
    /// Raises every property derived from the backend's extension state; the view model is re-read
    /// on each call, so nothing is cached here.
    /// </summary>
    internal void RefreshExtension() => Raise(
        nameof(ExtensionState), nameof(ExtensionStatusText), nameof(ExtensionDetailText),
        nameof(IsExtensionConnected), nameof(GuidanceText), nameof(IsInstallPrimary), nameof(IsRepairPrimary));

    internal override void OnShown()
    {
        // Once an answer is stored, later shows skip the backend query; only Register changes it
        // after that.
        if (_registered is not null) return;
        try
        {
            IsBrowserConnectionRegistered = Owner.Backend.IsBrowserConnectionRegistered();
        }
        catch (Exception ex)
        {
            Log.Warn("Checking the browser connection failed", ex);   //.left null, so it is asked again next time.
        }
    }

    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        RefreshExtension();
        // Dropped rather than re-translated, so an old-language error never stays on screen.
        if (_siteError is not null) SiteError = null;
    }

    protected override void OnLoad(AppSettings s)
    {
        var c = s.Capture;
        CaptureEnabled = c.Enabled;
        FileTypesText = SettingsValidation.JoinExtensions(c.FileTypes);
        MinSizeKb = c.MinSizeKb;
        ExcludedSites.Clear();
        // A null list from settings loads as an empty one.
        foreach (var site in c.ExcludedSites ?? []) ExcludedSites.Add(site);
        ShowVideoButton = c.ShowVideoButton;
        ShowYouTubeButton = c.ShowYouTubeButton;
    }

    public override void WriteTo(AppSettings s)
    {
        var c = s.Capture;
        c.Enabled = CaptureEnabled;
        // Invalid entries are silently dropped here; Validate is where they are reported.
        c.FileTypes = SettingsValidation.ParseExtensions(FileTypesText, out _);
        // Rounds and clamps, e.g. 12.5 rounds to even as 12, -3 becomes 0 and anything above
        // int.MaxValue is capped.
        c.MinSizeKb = (int)Math.Clamp(Math.Round(MinSizeKb), 0, int.MaxValue);
        // Copied into a new list, so later edits on the page don't reach the written settings.
        c.ExcludedSites = ExcludedSites.ToList();
        c.ShowVideoButton = ShowVideoButton;
        c.ShowYouTubeButton = ShowYouTubeButton;
    }

    public override void Validate(List<string> errors)
    {
        // At most five invalid entries are named, space-separated, to keep the error message
        // short.
        SettingsValidation.ParseExtensions(FileTypesText, out var invalid);
        if (invalid.Count > 0)
            AddFieldError(errors, "FileTypes", Loc.Format("S.Options.Validation.FileTypes",
                string.Join(" ", invalid.Take(5))));
    }
}
