using System.Text.Json;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Settings;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The options dialog's whole reason for being: an edit buffer. Pages put their values in; Apply
/// and OK validate them all, map them into the settings record, and hand it to the backend once.
/// Cancel throws the buffer away and puts back a previewed theme and language.
/// </summary>
public sealed class OptionsViewModel : ViewModelBase, IDisposable
{
    private readonly IOptionsBackend _backend;
    private OptionsPage _selectedPage;
    private bool _isDirty;
    private RelayCommand _goToPage;
    private bool _disposed;

    /// <summary>The settings the pages' edits are merged onto; replaced after each apply.</summary>
    private AppSettings _baseline;

    private string _appliedTheme;
    private string _appliedLanguage;

    /// <param name="actions">What Browse and Reset do; the UI supplies real ones, tests a pair of spies.</param>
    public OptionsViewModel(IOptionsBackend backend, ISettingsShell shell, OptionsActions actions = null)
    {
        _backend = backend;
        Shell = shell;
        Actions = actions ?? new OptionsActions();

        var snapshot = backend.Snapshot();
        _appliedTheme = snapshot.General.Theme;
        _appliedLanguage = snapshot.General.Language;

        // The order is the navigation's.
        General = new GeneralPage(this);
        Browser = new BrowserPage(this);
        SaveTo = new SaveToPage(this);
        Downloads = new DownloadsPage(this);
        Connection = new ConnectionPage(this);
        SpeedLimiter = new SpeedLimiterPage(this);
        Proxy = new ProxyPage(this);
        Video = new VideoPage(this);
        Notifications = new NotificationsPage(this);
        Appearance = new AppearancePage(this);
        Components = new ComponentsPage(this);
        About = new AboutPage(this);
        Pages = [General, Browser, SaveTo, Downloads, Connection, SpeedLimiter, Proxy, Video, Notifications, Appearance, Components, About];

        foreach (var page in Pages) page.Load(snapshot);
        _baseline = Clone(snapshot);
        foreach (var page in Pages) page.WriteTo(_baseline);

        _selectedPage = General;

        foreach (var page in Pages) page.PropertyChanged += OnPagePropertyChanged;

        OkCommand = new RelayCommand(() => { if (TryApply()) CloseRequested?.Invoke(true); });
        ApplyCommand = new RelayCommand(() => TryApply(), () => IsDirty);
        CancelCommand = new RelayCommand(() => { RevertPreview(); CloseRequested?.Invoke(false); });

        _backend.ExtensionChanged += OnExtensionChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>Exposed for the pages' own backend work.</summary>
    internal IOptionsBackend Backend => _backend;

    /// <summary>The host's window controls.</summary>
    internal ISettingsShell Shell { get; }

    /// <summary>What the pages' buttons do.</summary>
    internal OptionsActions Actions { get; }

    // ---------------------------------------------------------------- pages

    public IReadOnlyList<OptionsPage> Pages { get; }

    public GeneralPage General { get; }
    public BrowserPage Browser { get; }
    public SaveToPage SaveTo { get; }
    public DownloadsPage Downloads { get; }
    public ConnectionPage Connection { get; }
    public SpeedLimiterPage SpeedLimiter { get; }
    public ProxyPage Proxy { get; }
    public VideoPage Video { get; }
    public NotificationsPage Notifications { get; }
    public AppearancePage Appearance { get; }
    public ComponentsPage Components { get; }
    public AboutPage About { get; }

    public OptionsPage SelectedPage
    {
        get => _selectedPage;
        set
        {
            if (value is null || !Set(ref _selectedPage, value)) return;
            // Arriving here runs the page's first-show work.
            value.OnShown();
        }
    }

    /// <summary>True once any page holds an edit that has not been applied.</summary>
    public bool IsDirty
    {
        get => _isDirty;
        private set { if (Set(ref _isDirty, value)) ((RelayCommand)ApplyCommand).RaiseCanExecuteChanged(); }
    }

    /// <summary>A settings-level problem — pages to check, or a write that failed.</summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (Set(ref _errorMessage, value)) Raise(nameof(HasError)); }
    }
    private string _errorMessage;

    public bool HasError => _errorMessage is not null;

    /// <summary>The pages that can't currently be saved.</summary>
    public IReadOnlyList<OptionsPage> InvalidPages => Pages.Where(p => p.HasError).ToList();

    /// <summary>
    /// Jumps to a page and asks for the keyboard on its first invalid field — what a link clicked
    /// from the validation message does.
    /// </summary>
    public ICommand GoToPageCommand => _goToPage ??= new RelayCommand(p =>
    {
        if (p is OptionsPage page)
        {
            SelectedPage = page;
            if (page.FirstInvalidField is { } name) FocusFieldRequested?.Invoke(page, name);
        }
    });

    public ICommand OkCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>The dialog has decided to close; the bool is whether the result is OK.</summary>
    public event Action<bool> CloseRequested;

    /// <summary>Asks the view to focus a field of a page.</summary>
    public event Action<OptionsPage, string> FocusFieldRequested;

    /// <summary>
    /// Selects the options page for a deep-link key or one of its aliases. Returns false for an
    /// unknown key so a caller can fall back to the default page.
    /// </summary>
    public bool SelectPage(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        var normalized = key.Trim().ToLowerInvariant();
        var page = Pages.FirstOrDefault(p => p.Key == normalized || p.Aliases.Contains(normalized));
        if (page is null) return false;
        SelectedPage = page;
        return true;
    }

    internal void OnPageEdited(OptionsPage page)
    {
        IsDirty = true;

        // The components card mirrors the video draft, which lives a page away.
        if (page is VideoPage)
            Components.OnDraftChanged();

        // Once a page has been shown invalid, its message has to disappear the moment it is right — not only when someone next hits Apply.
        if (page.HasError || HasError) Validate(selectInvalidPage: false);
    }

    /// <summary>Runs every page's validation; true when all of them pass.</summary>
    public bool Validate(bool selectInvalidPage = true)
    {
        foreach (var page in Pages) page.RunValidation();
        var invalid = InvalidPages;
        Raise(nameof(InvalidPages));

        if (invalid.Count == 0)
        {
            ErrorMessage = null;
            return true;
        }

        ErrorMessage = Loc.Get("S.Options.Validation.CheckPages");
        if (selectInvalidPage)
        {
            var page = _selectedPage.HasError ? _selectedPage : invalid[0];
            SelectedPage = page;
            if (page.FirstInvalidField is { } field) FocusFieldRequested?.Invoke(page, field);
        }

        return false;
    }

    /// <summary>
    /// Validates, merges the edits into the settings record, and applies it. Anything a page didn't
    /// own survives from the baseline; anything that changed in the stored settings meanwhile is
    /// merged in.
    /// </summary>
    public bool TryApply()
    {
        if (!Validate()) return false;
        if (!IsDirty) return true;

        AppSettings applied;
        AppSettings merged;
        try
        {
            merged = Clone(_baseline);
            foreach (var page in Pages) page.WriteTo(merged);
            applied = SettingsMerge.Merge(_baseline, merged, _backend.Snapshot());
            _backend.Commit(applied);
        }
        catch (Exception ex)
        {
            Core.Util.Log.Error("Applying options failed", ex);
            ErrorMessage = Loc.Get("S.Options.Validation.SaveFailed");
            return false;
        }

        _baseline = merged;
        _appliedTheme = applied.General.Theme;
        _appliedLanguage = applied.General.Language;
        foreach (var page in Pages) page.OnApplied(applied);
        IsDirty = false;
        ErrorMessage = null;
        return true;
    }

    private void OnPagePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OptionsPage.HasError) or nameof(OptionsPage.Title)) Raise(nameof(InvalidPages));

        // The settings-level banner goes with the pages' errors.
        if (e.PropertyName == nameof(OptionsPage.HasError) && _errorMessage is not null
            && !Pages.Any(p => p.HasError)) ErrorMessage = null;
    }

    // ------------------------------------------------------------ appearance

    internal void PreviewTheme(string theme) => _backend.PreviewTheme(theme);
    internal void PreviewLanguage(string language) => _backend.PreviewLanguage(language);

    /// <summary>Put the applied theme and language back — what Cancel does with a preview nobody asked for.</summary>
    public void RevertPreview()
    {
        if (!string.Equals(Appearance.Theme, _appliedTheme, StringComparison.Ordinal))
            _backend.PreviewTheme(_appliedTheme);
        if (!string.Equals(Appearance.SelectedLanguage?.Code, _appliedLanguage, StringComparison.OrdinalIgnoreCase))
            _backend.PreviewLanguage(_appliedLanguage);
    }

    // -------------------------------------------------------- external change

    private void OnExtensionChanged() => Browser.RefreshExtension();

    // -------------------------------------------------------------- language

    private void OnLanguageChanged(object sender, EventArgs e)
    {
        foreach (var page in Pages) page.RefreshTexts();
        if (HasError) Validate(selectInvalidPage: false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _backend.ExtensionChanged -= OnExtensionChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        foreach (var page in Pages)
        {
            page.PropertyChanged -= OnPagePropertyChanged;
            page.Dispose();
        }
    }

    /// <summary>A deep copy, via the very serializer the store uses.</summary>
    internal static AppSettings Clone(AppSettings settings)
        => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.SerializeToUtf8Bytes(settings, Core.Storage.JsonStore.Options),
               Core.Storage.JsonStore.Options)
           ?? new AppSettings();
}

/// <summary>
/// One tab of the options dialog. A page holds its values as plain properties — the edit buffer —
/// and says what it takes from a record and gives back to one; it knows nothing of files.
/// </summary>
public abstract class OptionsPage : ViewModelBase, IDisposable
{
    private string _error;
    private bool _loading;
    private Dictionary<string, string> _collecting;
    private Dictionary<string, string> _fieldErrors = new(StringComparer.Ordinal);

    protected OptionsPage(OptionsViewModel owner, string key, string titleKey, string glyphKey, params string[] aliases)
    {
        Owner = owner;
        Key = key;
        TitleKey = titleKey;
        GlyphKey = glyphKey;
        Aliases = aliases;
    }

    protected OptionsViewModel Owner { get; }

    /// <summary>Navigation identity, independent of translated text.</summary>
    public string Key { get; }

    /// <summary>Alternative keys accepted by deep links.</summary>
    public IReadOnlyCollection<string> Aliases { get; }

    public string TitleKey { get; }
    public string GlyphKey { get; }

    /// <summary>Resolved on every read; a language switch raises Title.</summary>
    public string Title => Loc.Get(TitleKey);

    /// <summary>A list that stringifies its items shows the page's title.</summary>
    public override string ToString() => Title;

    /// <summary>The page's problem, or null.</summary>
    public string Error
    {
        get => _error;
        internal set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error is not null;

    /// <summary>
    /// The message for one field (<c>Port</c>, <c>Host</c>, …),
    /// or null — for the note an edit box draws under itself.
    /// </summary>
    public string this[string field] => _fieldErrors.TryGetValue(field, out var message) ? message : null;

    /// <summary>The page's own first invalid field, in the same order its errors are reported.</summary>
    public string FirstInvalidField { get; private set; }

    /// <summary>Run by the owner; returns the page's messages (and records which field each belongs to).</summary>
    internal List<string> RunValidation()
    {
        var errors = new List<string>();
        _collecting = new Dictionary<string, string>(StringComparer.Ordinal);
        FirstInvalidField = null;
        try { Validate(errors); }
        finally
        {
            _fieldErrors = _collecting;
            _collecting = null;
            Raise("Item[]");
        }
        Error = errors.Count == 0 ? null : string.Join(Environment.NewLine, errors);
        return errors;
    }

    /// <summary>One message, and — only the first one per field — what the note under that field says.</summary>
    protected void AddFieldError(List<string> errors, string field, string message)
    {
        errors.Add(message);
        if (_collecting is null || _collecting.ContainsKey(field)) return;
        _collecting[field] = message;
        FirstInvalidField ??= field;
    }

    internal void Load(AppSettings settings)
    {
        _loading = true;
        try { OnLoad(settings); }
        finally { _loading = false; }
    }

    protected abstract void OnLoad(AppSettings settings);

    public abstract void WriteTo(AppSettings settings);

    public virtual void Validate(List<string> errors) { }

    /// <summary>Runs once an apply has been committed.</summary>
    internal virtual void OnApplied(AppSettings committed) { }

    /// <summary>Runs when the page is selected.</summary>
    internal virtual void OnShown() { }

    internal virtual void RefreshTexts() => Raise(nameof(Title));

    /// <summary>A Set that also tells the owner — unless the page is being filled from settings.</summary>
    protected bool Edit<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (!Set(ref field, value, name)) return false;
        if (!_loading) Owner.OnPageEdited(this);
        return true;
    }

    /// <summary>Report a change that didn't go through Edit — the in-place <see cref="ObservableCollection{T}"/> edits do.</summary>
    protected void MarkEdited()
    {
        if (!_loading) Owner.OnPageEdited(this);
    }

    public virtual void Dispose() { }
}
