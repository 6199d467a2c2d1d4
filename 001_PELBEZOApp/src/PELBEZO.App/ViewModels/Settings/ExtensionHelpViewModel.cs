/*
 * Drives a settings page that shows the browser extension's connection status, the extensions page
 * address for a chosen browser, and a repair action. Each BrowserTarget reports its own selection
 * back to ExtensionHelpViewModel through a callback, and the view model then clears the other
 * targets and re-raises the text that depends on the choice. All status comes through
 * IExtensionHelpBackend. CoreExtensionHelpBackend builds that status from AppState and forwards
 * AppState.Changed as ExtensionChanged, which the view model turns into property notifications.
 * Both classes subscribe to events in their constructors and detach only in Dispose.
 */
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Services;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Storage;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>One browser, with the address of its extensions page.</summary>
public sealed class BrowserTarget : ViewModelBase
{
    /// <summary>
    /// Called when this target turns selected; the view model passes b =&gt; Browser = b.
    /// </summary>
    private readonly Action<BrowserTarget> _select;
    private bool _isSelected;

    public BrowserTarget(string key, string name, string extensionsPage, string developerModeKey, Action<BrowserTarget> select)
    {
        _select = select;
        Key = key;
        Name = name;
        ExtensionsPage = extensionsPage;
        DeveloperModeKey = developerModeKey;
    }

    public string Key { get; }
    public string Name { get; }
    public string ExtensionsPage { get; }
    public string DeveloperModeKey { get; }

    public override string ToString() => Name;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a change to true calls back. For example, selecting Edge calls Browser = edge,
            // which sets Chrome to false (no callback) and Edge to true again; Set returns false
            // for that repeat, so nothing recurses.
            if (Set(ref _isSelected, value) && value)
                _select(this);
        }
    }
}

/// <summary>
/// Backs ExtensionHelpPage: the browser extension connection and how to load the unpacked
/// extension.
/// </summary>
public sealed class ExtensionHelpViewModel : ViewModelBase, IDisposable
{
    private readonly IExtensionHelpBackend _backend;
    private readonly ISettingsShell _shell;
    private BrowserTarget _browser;
    private string? _messageTitle;
    private string? _messageText;
    private InfoBarSeverity _messageSeverity;
    private bool _disposed;

    public ExtensionHelpViewModel(IExtensionHelpBackend backend, ISettingsShell shell)
    {
        _backend = backend;
        _shell = shell;

        Browsers =
        [
            new BrowserTarget("chrome", "Chrome", "chrome://extensions", "S.ExtensionHelp.DevModeTopRight", b => Browser = b),
            new BrowserTarget("edge", "Edge", "edge://extensions", "S.ExtensionHelp.DevModeEdge", b => Browser = b),
            new BrowserTarget("brave", "Brave", "brave://extensions", "S.ExtensionHelp.DevModeTopRight", b => Browser = b),
            new BrowserTarget("vivaldi", "Vivaldi", "vivaldi://extensions", "S.ExtensionHelp.DevModeTopRight", b => Browser = b),
            new BrowserTarget("opera", "Opera", "opera://extensions", "S.ExtensionHelp.DevModeOpera", b => Browser = b),
        ];
        // The field is assigned before IsSelected so that the callback's Browser = Browsers[0]
        // finds an equal value and returns without raising.
        _browser = Browsers[0];
        _browser.IsSelected = true;

        CopyPageCommand = new RelayCommand(() => _shell.CopyText(_browser.ExtensionsPage));
        CopyFolderCommand = new RelayCommand(() => _shell.CopyText(ExtensionFolder));
        OpenFolderCommand = new RelayCommand(() => _shell.OpenFolder(ExtensionFolder), () => _backend.ExtensionFolderExists);
        OnlineHelpCommand = new RelayCommand(() => _shell.OpenUrl("https://docs.example/browser-extension/"));
        RepairCommand = new RelayCommand(Repair);

        _backend.ExtensionChanged += OnExtensionChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>Browsers with a known extensions page, in tab order.</summary>
    public IReadOnlyList<BrowserTarget> Browsers { get; }

    public BrowserTarget Browser
    {
        get => _browser;
        set
        {
            // A null value is ignored, and so is the same target again.
            if (value is null || !Set(ref _browser, value))
                return;
            foreach (BrowserTarget target in Browsers)
                target.IsSelected = ReferenceEquals(target, value);
            // Both properties read from _browser, so they are raised by name here.
            Raise(nameof(ExtensionsPage), nameof(DeveloperModeText));
        }
    }

    public string ExtensionsPage => _browser.ExtensionsPage;

    /// <summary>
    /// The value is a localization key, so several browsers share one instruction text.
    /// </summary>
    public string DeveloperModeText => Loc.Get(_browser.DeveloperModeKey);

    public string ExtensionFolder => _backend.ExtensionFolder;

    public bool ExtensionFolderExists => _backend.ExtensionFolderExists;

    public ExtensionConnectionState State => _backend.Extension.State;

    public bool IsConnected => State == ExtensionConnectionState.Connected;

    /// <summary>
    /// Any state other than Connected or Disconnected shows the not-installed text.
    /// </summary>
    public string StatusText => State switch
    {
        ExtensionConnectionState.Connected => Loc.Get("S.StatusBar.ExtensionConnected"),
        ExtensionConnectionState.Disconnected => Loc.Get("S.Options.Extension.Disconnected"),
        _ => Loc.Get("S.Options.Extension.NotInstalled"),
    };

    public string StatusDetail
    {
        get
        {
            // Extension builds a new snapshot on each read, so it is read once to keep state and
            // version together.
            ExtensionStatus status = _backend.Extension;
            return status.State switch
            {
                ExtensionConnectionState.Connected => string.IsNullOrWhiteSpace(status.Version)
                    ? Loc.Get("S.ExtensionHelp.ConnectedHint")
                    : Loc.Format("S.Options.Version", status.Version) + "  ·  " + Loc.Get("S.ExtensionHelp.ConnectedHint"),
                ExtensionConnectionState.Disconnected => Loc.Get("S.Options.Extension.DisconnectedHint"),
                _ => Loc.Get("S.ExtensionHelp.NotInstalledHint"),
            };
        }
    }

    public string? MessageTitle
    {
        get => _messageTitle;
        private set
        {
            // HasMessage depends on the title alone, so only this setter raises it.
            if (Set(ref _messageTitle, value))
                Raise(nameof(HasMessage));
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

    /// <summary>
    /// Only the title is cleared; text and severity keep their old values but are hidden because
    /// HasMessage turns false.
    /// </summary>
    public void DismissMessage() => MessageTitle = null;

    public ICommand CopyPageCommand { get; }
    public ICommand CopyFolderCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand OnlineHelpCommand { get; }
    public ICommand RepairCommand { get; }

    /// <summary>
    /// Severity is set before the title, so the severity already matches when the title raises
    /// HasMessage. Any exception from registration is logged and shown as an error message instead
    /// of leaving the command.
    /// </summary>
    private void Repair()
    {
        try
        {
            _backend.RegisterBrowserConnection();
            MessageSeverity = InfoBarSeverity.Success;
            MessageTitle = Loc.Get("S.Options.Extension.RegisterDone");
            MessageText = Loc.Get("S.Options.Extension.RegisterDoneBody");
        }
        catch (Exception ex)
        {
            Pelbezo.Core.Util.Log.Error("Registering the browser connection failed", ex);
            MessageSeverity = InfoBarSeverity.Error;
            MessageTitle = Loc.Get("S.Options.Extension.RegisterFailed");
            MessageText = Loc.Get("S.Options.Extension.RegisterFailedBody");
        }
    }

    private void OnExtensionChanged()
    {
        // Every status property derives from the backend's Extension, so they are raised together;
        // folder properties are not refreshed here.
        Raise(nameof(State), nameof(IsConnected), nameof(StatusText), nameof(StatusDetail));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // RaiseAll re-reads the localized strings, and the shown message is dropped because its
        // text was fetched in the old language.
        RaiseAll();
        DismissMessage();
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so handlers are removed only once.
        if (_disposed)
            return;
        _disposed = true;
        _backend.ExtensionChanged -= OnExtensionChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }
}

/// <summary>
/// Binds the extension help view model to the app's state and storage.
/// </summary>
public sealed class CoreExtensionHelpBackend : IExtensionHelpBackend, IDisposable
{
    private readonly AppState _state;
    private readonly AppPaths _paths;
    private Action? _changed;

    public CoreExtensionHelpBackend(AppState state, AppPaths paths)
    {
        _state = state;
        _paths = paths;
        _state.Changed += OnStateChanged;
    }

    /// <summary>
    /// Each read returns a new status from three AppState values.
    /// </summary>
    public ExtensionStatus Extension =>
        new(_state.ExtensionState, _state.ExtensionVersion, _state.LastExtensionContact);

    /// <summary>
    /// Handlers live in a private delegate; any AppState change fires them, not only extension
    /// changes.
    /// </summary>
    public event Action? ExtensionChanged
    {
        add => _changed += value;
        remove => _changed -= value;
    }

    /// <summary>
    /// The folder is fixed under AppPaths.AppDir and does not use the injected paths instance.
    /// </summary>
    public string ExtensionFolder => Path.Combine(AppPaths.AppDir, "extension");

    /// <summary>
    /// The folder counts as present only if manifest.json exists in it, not merely the directory.
    /// </summary>
    public bool ExtensionFolderExists => File.Exists(Path.Combine(ExtensionFolder, "manifest.json"));

    /// <summary>
    /// A new BrowserRegistration is made per call, and its exceptions reach the caller, which is
    /// Repair in the view model.
    /// </summary>
    public void RegisterBrowserConnection() => new BrowserRegistration(_paths).Register(AppPaths.AppDir);

    private void OnStateChanged() => _changed?.Invoke();

    public void Dispose() => _state.Changed -= OnStateChanged;
}
