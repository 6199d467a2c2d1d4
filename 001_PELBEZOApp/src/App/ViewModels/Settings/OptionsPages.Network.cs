/*
 * Edits the proxy part of the settings as a draft and tests whether that draft reaches the
 * network; a second class checks a queue name. The draft is filled by OnLoad, read back through
 * CurrentDraft by both WriteTo and the test, and checked by Validate. The password has three
 * states: a saved protected value, a newly typed one, or a pending removal. Forget and OnApplied
 * move between them, and the password box is cleared through PasswordCleared. Each test run owns a
 * token source kept in _testCts, and only the run whose source is still there may show a result.
 */
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The options dialog's Proxy page: how downloads reach the network, with a reachability test
/// of the draft as it stands.
/// </summary>
public sealed class ProxyPage : OptionsPage
{
    /// <summary>How long the reachability test may take before it is reported as a timeout.</summary>
    private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Always one of system, none, http or socks5, because both the Mode setter and OnLoad
    /// normalize whatever they are given.
    /// </summary>
    private string _mode = "system";
    private string _host = "";
    /// <summary>
    /// Kept as a double for the numeric box: CurrentDraft rounds and clamps it, while Validate
    /// rejects it when it is out of range.
    /// </summary>
    private double _port = 8080;
    private string _user = "";
    private string _password = "";
    /// <summary>
    /// True only while the box holds non-empty text, so emptying the box falls back to the saved
    /// password.
    /// </summary>
    private bool _passwordTyped;
    private string _savedProtectedPassword;
    /// <summary>
    /// Set by Forget and reset by OnLoad and OnApplied; while it is set, CurrentDraft carries no
    /// saved password.
    /// </summary>
    private bool _removeSavedPassword;
    private string _bypassText = "";

    // The reachability test is a snapshot: the draft that started it is the one whose result is shown.
    private string _testTitle;
    private string _testText;
    private InfoBarSeverity _testSeverity;
    /// <summary>
    /// Identifies the current test: a run compares its own source against this field by reference,
    /// so replacing or nulling the field silences that run.
    /// </summary>
    private CancellationTokenSource _testCts;
    private AsyncCommand _test;
    private bool _disposed;

    public ProxyPage(OptionsViewModel owner)
        : base(owner, "proxy", "S.Options.Nav.Proxy", "I.Shield", "socks")
    {
    }

    /// <summary>system | none | http | socks5. An unknown value shows as system.</summary>
    public string Mode
    {
        get => _mode;
        set
        {
            // The comparison is case-sensitive, so "HTTP" becomes "system".
            var normalized = value is "none" or "http" or "socks5" ? value : "system";
            if (!Edit(ref _mode, normalized)) return;
            Raise(nameof(IsSystem), nameof(IsNone), nameof(IsHttp), nameof(IsSocks), nameof(IsManual));
            // A shown result describes the old draft, so a mode change drops it and cancels any
            // run still going.
            ClearTestResult();
            _test?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// These setters act only on true, so a radio button being unchecked never changes the mode.
    /// </summary>
    public bool IsSystem { get => _mode == "system"; set { if (value) Mode = "system"; } }
    public bool IsNone { get => _mode == "none"; set { if (value) Mode = "none"; } }
    public bool IsHttp { get => _mode == "http"; set { if (value) Mode = "http"; } }
    public bool IsSocks { get => _mode == "socks5"; set { if (value) Mode = "socks5"; } }

    /// <summary>The host/port/user/password/bypass block shows only for a hand-typed proxy.</summary>
    public bool IsManual => _mode is "http" or "socks5";

    public string Host
    {
        get => _host;
        // Null becomes "" so the Trim in CurrentDraft has a string; the host also decides whether
        // Test can run.
        set { if (Edit(ref _host, value ?? "")) _test?.RaiseCanExecuteChanged(); }
    }

    public double Port { get => _port; set => Edit(ref _port, value); }

    public string UserName { get => _user; set => Edit(ref _user, value ?? ""); }

    public string BypassText { get => _bypassText; set => Edit(ref _bypassText, value ?? ""); }

    /// <summary>True when a password is stored and not about to be replaced or removed.</summary>
    public bool HasSavedPassword => _savedProtectedPassword is not null && !_removeSavedPassword && !_passwordTyped;

    public string PasswordPlaceholder => HasSavedPassword ? Loc.Get("S.Options.Proxy.PasswordSaved") : Loc.Get("S.Options.ProxyPassword");

    /// <summary>Wired by the password box's change event; WPF passwords are not two-way bound.</summary>
    public void SetPassword(string password)
    {
        _password = password ?? "";
        _passwordTyped = _password.Length > 0;
        Raise(nameof(HasSavedPassword), nameof(PasswordPlaceholder));
        // Needed because the password is set directly rather than through Edit, so the owner would
        // not otherwise be told.
        MarkEdited();
    }

    public ICommand ForgetPasswordCommand => _forget ??= new RelayCommand(() =>
    {
        _removeSavedPassword = true;
        _password = "";
        _passwordTyped = false;
        Raise(nameof(HasSavedPassword), nameof(PasswordPlaceholder));
        // The view clears the box, since the password is not bound two-way.
        PasswordCleared?.Invoke();
        MarkEdited();
    }, () => HasSavedPassword);
    private RelayCommand _forget;

    /// <summary>Raised after Forget and after an apply, for the view to clear the password box.</summary>
    public event Action PasswordCleared;

    /// <summary>What the box holds when somebody typed one.</summary>
    internal string PendingPassword => _passwordTyped ? _password : null;

    /// <summary>
    /// Test is off for none; for http or socks5 it needs a valid host; for system it is always on.
    /// </summary>
    public AsyncCommand TestCommand => _test ??= new AsyncCommand(TestAsync,
        () => _mode != "none" && (!IsManual || SettingsValidation.IsProxyHost(_host)));

    public string TestTitle
    {
        get => _testTitle;
        private set { if (Set(ref _testTitle, value)) Raise(nameof(HasTestResult)); }
    }

    public string TestText { get => _testText; private set => Set(ref _testText, value); }

    public InfoBarSeverity TestSeverity { get => _testSeverity; private set => Set(ref _testSeverity, value); }

    public bool HasTestResult => _testTitle is not null;

    /// <summary>Cancels a test in flight and forgets any result.</summary>
    public void ClearTestResult()
    {
        // The field is nulled before Cancel so the running test is no longer current and its
        // cancellation falls into the silent catch.
        var cts = _testCts;
        _testCts = null;
        cts?.Cancel();
        TestTitle = null;
    }

    private ProxySettings CurrentDraft()
    {
        var draft = new ProxySettings
        {
            Mode = _mode,
            Host = _host.Trim(),
            Port = (int)Math.Clamp(Math.Round(_port), 1d, 65535d),
            Username = string.IsNullOrWhiteSpace(_user) ? null : _user.Trim(),
            Bypass = SettingsValidation.SplitList(_bypassText),
        };

        // A typed or removed password replaces the saved one; otherwise the saved protected value stands.
        if (!_removeSavedPassword && !_passwordTyped)
            draft.ProtectedPassword = _savedProtectedPassword;

        return draft;
    }

    private async Task TestAsync()
    {
        // Cancelling the previous run and then replacing the field leaves that run non-current, so
        // it shows nothing.
        _testCts?.Cancel();
        // The source cancels itself after TestTimeout, so a cancellation that arrives while the
        // run is still current means the test timed out.
        var cts = new CancellationTokenSource(TestTimeout);
        _testCts = cts;
        TestSeverity = InfoBarSeverity.Informational;
        TestTitle = Loc.Get("S.Options.Proxy.Testing");
        TestText = null;

        try
        {
            // A typed password is passed as plain text next to the draft, since the draft holds
            // only a protected value.
            var result = await Owner.Backend.TestProxyAsync(CurrentDraft(), _passwordTyped ? _password : null, cts.Token);
            // Drops the result when a newer test started, the result was cleared, or the page was
            // disposed meanwhile.
            if (!IsCurrent(cts)) return;
            if (result.Success)
            {
                TestSeverity = InfoBarSeverity.Success;
                TestTitle = Loc.Get("S.Options.Proxy.TestOk");
                // Elapsed time is floored at 1 ms and formatted with the invariant culture; a 0.4
                // ms reply shows as 1.
                TestText = Loc.Format("S.Options.Proxy.TestOkBody", Math.Max(1, (int)result.Elapsed.TotalMilliseconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
                ShowTestFailure(Describe(result));
        }
        catch (OperationCanceledException) when (IsCurrent(cts))
        {
            ShowTestFailure(Loc.Get("S.Error.Timeout"));
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer test or by leaving the page — nothing to show.
        }
        catch (Exception ex)
        {
            Core.Util.Log.Warn("Proxy test failed", ex);
            // The failure is logged in every case, but the message is shown only for the current
            // run.
            if (IsCurrent(cts)) ShowTestFailure(Loc.Get("S.Error.Network"));
        }
        finally
        {
            // Only the current run clears the field; if the title still says Testing here, that is
            // turned into a network failure.
            if (ReferenceEquals(_testCts, cts))
            {
                _testCts = null;
                if (!_disposed && TestSeverity == InfoBarSeverity.Informational && TestTitle is not null)
                    ShowTestFailure(Loc.Get("S.Error.Network"));
            }
            // Each run disposes its own source, whether it finished or was superseded.
            cts.Dispose();
        }
    }

    /// <summary>The failure a test result is reported as.</summary>
    internal static string Describe(ProxyTestResult result) => result.Failure switch
    {
        ProxyTestFailure.AuthRequired => Loc.Get("S.Options.Proxy.AuthRequired"),
        ProxyTestFailure.HostNotFound => Loc.Get("S.Options.Proxy.HostNotFound"),
        ProxyTestFailure.Refused => Loc.Get("S.Options.Proxy.Refused"),
        ProxyTestFailure.Timeout => Loc.Get("S.Error.Timeout"),
        ProxyTestFailure.Tunnel => Loc.Get("S.Options.Proxy.TunnelFailed"),
        _ when result.StatusCode == 407 => Loc.Get("S.Options.Proxy.AuthRequired"),
        _ when result.StatusCode is { } status => Loc.Format("S.Error.Http", status),
        _ => Loc.Get("S.Error.Network"),
    };

    private bool IsCurrent(CancellationTokenSource cts) => !_disposed && ReferenceEquals(_testCts, cts);

    private void ShowTestFailure(string message)
    {
        TestSeverity = InfoBarSeverity.Error;
        TestTitle = Loc.Get("S.Options.Proxy.TestFailed");
        TestText = message;
    }

    protected override void OnLoad(AppSettings s)
    {
        var p = s.Proxy;
        // Mode is assigned to the field directly; Host and the properties after it go through
        // Edit, which does not notify the owner during Load.
        _mode = p.Mode is "none" or "http" or "socks5" ? p.Mode : "system";
        Host = p.Host ?? "";
        // A stored port outside 1–65535 loads as 8080.
        Port = p.Port is >= 1 and <= 65535 ? p.Port : 8080;
        UserName = p.Username ?? "";
        BypassText = string.Join("; ", p.Bypass ?? new List<string>());
        // A stored value that is blank or only whitespace counts as no saved password.
        _savedProtectedPassword = string.IsNullOrWhiteSpace(p.ProtectedPassword) ? null : p.ProtectedPassword;
        _removeSavedPassword = false;
        _password = "";
        _passwordTyped = false;
    }

    public override void WriteTo(AppSettings s)
    {
        var draft = CurrentDraft();

        // No account: no password to keep.
        if (draft.Username is null) draft.ProtectedPassword = null;
        else if (_passwordTyped) draft.ProtectedPassword = Owner.Backend.ProtectSecret(_password);
        s.Proxy = draft;
    }

    /// <summary>After the apply, the pending password is the saved one and the box clears.</summary>
    internal override void OnApplied(AppSettings committed)
    {
        // Adopts the committed protected value as the saved one, so the next apply keeps it unless
        // it is replaced.
        _savedProtectedPassword = string.IsNullOrWhiteSpace(committed.Proxy.ProtectedPassword) ? null : committed.Proxy.ProtectedPassword;
        _removeSavedPassword = false;
        _password = "";
        _passwordTyped = false;
        PasswordCleared?.Invoke();
        Raise(nameof(HasSavedPassword), nameof(PasswordPlaceholder));
    }

    public override void Validate(List<string> errors)
    {
        if (IsManual)
        {
            if (!SettingsValidation.IsProxyHost(_host))
                AddFieldError(errors, nameof(Host), Loc.Get("S.Options.Validation.ProxyHost"));
            // This checks the unrounded value, so 0.4 fails here even though CurrentDraft would
            // clamp it to 1.
            if (_port is < 1 or > 65535)
                AddFieldError(errors, nameof(Port), Loc.Get("S.Options.Validation.ProxyPort"));
        }

        // Bypass entries are checked in every mode, not only when the proxy is typed by hand.
        var badBypass = SettingsValidation.SplitList(_bypassText)
            .Where(e => !SettingsValidation.IsBypassEntry(e)).ToList();
        if (badBypass.Count > 0)
            AddFieldError(errors, "Bypass", Loc.Format("S.Options.Validation.ProxyBypass", string.Join(" ", badBypass.Take(3))));
    }

    internal override void RefreshTexts()
    {
        base.RefreshTexts();
        Raise(nameof(PasswordPlaceholder));
        // A shown test result was resolved in the old language, so it is dropped.
        ClearTestResult();
    }

    public override void Dispose()
    {
        // Set before cancelling so a run that finishes afterwards finds IsCurrent false and stays
        // silent.
        _disposed = true;
        // Only cancels; the running test disposes its own source in its finally block.
        _testCts?.Cancel();
    }
}

/// <summary>The name dialog for creating or renaming a download queue.</summary>
public sealed class QueueNameViewModel : ViewModelBase
{
    private readonly string _originalName;
    private readonly IReadOnlyCollection<string> _usedNames;
    private string _name;
    private string _error;

    /// <param name="currentName">null creates a new queue; otherwise this queue is renamed.</param>
    /// <param name="usedNames">Compared case-insensitively.</param>
    public QueueNameViewModel(string currentName, IReadOnlyCollection<string> usedNames)
    {
        // A null name means the dialog creates a queue instead of renaming one.
        _originalName = currentName;
        _usedNames = usedNames;
        _name = _originalName ?? "";
        IsRename = _originalName is not null;
    }

    public bool IsRename { get; }
    public string Title => Loc.Get(IsRename ? "S.Scheduler.RenameQueue" : "S.Scheduler.NewQueue");
    public string ConfirmText => Loc.Get(IsRename ? "S.Scheduler.RenameButton" : "S.Scheduler.CreateButton");

    public string Name
    {
        get => _name;
        // Any change to the text clears the shown error until Validate runs again.
        set { if (Set(ref _name, value ?? "")) Error = null; }
    }

    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error is not null;

    public bool Validate()
    {
        // Checks run on the trimmed text, so "  " is empty and a name over 80 characters is too
        // long.
        var name = _name.Trim();
        if (name.Length == 0)
            Error = Loc.Get("S.Scheduler.Validation.Name");
        else if (name.Length > 80)
            Error = Loc.Get("S.Scheduler.Validation.NameLong");
        else if (_usedNames.Contains(name, StringComparer.CurrentCultureIgnoreCase)
                 && !string.Equals(name, _originalName?.Trim(), StringComparison.CurrentCultureIgnoreCase))
            Error = Loc.Get("S.Scheduler.Validation.NameUsed");
        else
            Error = null;

        // True when the last check left no error.
        return _error is null;
    }
}
