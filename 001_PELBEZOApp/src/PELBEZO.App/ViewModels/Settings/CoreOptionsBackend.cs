/*
 * Holds the back end of the settings dialog. CoreOptionsBackend hands out a retried snapshot of
 * the live settings and, on commit, copies the edited sections back, saves them, then applies
 * autostart, theme and language. It also previews looks, registers the browser connection,
 * protects passwords and tests a proxy by sending a HEAD request through a handler built from the
 * editing values, sorting failures into reasons. CoreComponentsBackend forwards component work to
 * ComponentManager, and WindowSettingsShell performs the dialog's window effects. The options
 * backend subscribes to AppState in its constructor, so Dispose must run to unsubscribe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Pelbezo.App.Localization;
using Pelbezo.App.Services;
using Pelbezo.App.Themes;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.Views.Common;
using Pelbezo.Core;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>The real back end. It reads and writes settings and applies the effects of a save.</summary>
public sealed class CoreOptionsBackend : IOptionsBackend, IDisposable
{
    private readonly CoreServices _core;
    private readonly AppState _state;
    private readonly StartupRegistration _startup;

    /// <summary>Skipped under test so a theme change does not touch the shared look.</summary>
    private readonly bool _applyLook;

    /// <summary>
    /// Backing delegate for ExtensionChanged. It is raised from AppState.Changed, so any state
    /// change fires it, not only an extension change.
    /// </summary>
    private Action? _extensionChanged;

    /// <summary>
    /// Uses a real startup registration and applies looks; the internal constructor lets tests pass
    /// their own registration and switch looks off.
    /// </summary>
    public CoreOptionsBackend(CoreServices core, AppState state)
        : this(core, state, new StartupRegistration(), applyLook: true)
    {
    }

    internal CoreOptionsBackend(CoreServices core, AppState state, StartupRegistration startup, bool applyLook)
    {
        _core = core;
        _state = state;
        _startup = startup;
        _applyLook = applyLook;
        Components = new CoreComponentsBackend(core.Components);
        // The state keeps a reference to this backend through this handler until Dispose removes
        // it.
        _state.Changed += OnStateChanged;
    }

    public IComponentsBackend Components { get; }

    /// <summary>Deadline for proxy test connect.</summary>
    internal TimeSpan ProxyConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Replaces the socket connect step of the proxy test when set.</summary>
    internal Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ProxyConnectCallback { get; set; }

    /// <summary>
    /// Read from the license service on every access, not cached here.
    /// </summary>
    public LicenseInfo License => _core.License.Current;

    /// <summary>
    /// A new status is built from the state's three current values on every read.
    /// </summary>
    public ExtensionStatus Extension =>
        new(_state.ExtensionState, _state.ExtensionVersion, _state.LastExtensionContact);

    public event Action? ExtensionChanged
    {
        add => _extensionChanged += value;
        remove => _extensionChanged -= value;
    }

    private void OnStateChanged() => _extensionChanged?.Invoke();

    /// <summary>
    /// A snapshot of the settings. A save from another thread between reads of a nested object
    /// raises, so the copy is retried instead of throwing.
    /// </summary>
    public AppSettings Snapshot()
    {
        // Attempts 0 to 3 swallow InvalidOperationException; on attempt 4 the filter is false, so
        // the fifth failure escapes to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return OptionsViewModel.Clone(_core.Settings.Current);
            }
            catch (InvalidOperationException) when (attempt < 4)
            {
                // Gives the saving thread a moment to finish before the next copy.
                Thread.Yield();
            }
        }
    }

    public void Commit(AppSettings draft)
    {
        // The draft's sections are assigned onto the live settings object, and that object is what
        // Save writes.
        var current = _core.Settings.Current;

        // The yt-dlp version check has its own store and the dialog never edits it.
        draft.Media.LastYtDlpUpdateCheck = current.Media.LastYtDlpUpdateCheck;

        // The folder field has no browse button, so a typed path has to exist before downloads use it.
        TryCreateFolder(draft.Save.DefaultFolder);

        // Only these eight sections are replaced; anything else on current stays as it was. The
        // yt-dlp check time was copied into draft.Media above, so this assignment keeps it.
        current.General = draft.General;
        current.Connection = draft.Connection;
        current.Save = draft.Save;
        current.Capture = draft.Capture;
        current.Media = draft.Media;
        current.Proxy = draft.Proxy;
        current.Notifications = draft.Notifications;
        current.Categories = draft.Categories;
        // Save runs first; if it throws, neither autostart nor theme nor language is applied.
        _core.Settings.Save();

        // Autostart follows the saved flag and points at ExePath.
        _startup.Apply(current.General.RunAtStartup, ExePath);

        // Off under test, so a commit changes no shared theme or language.
        if (_applyLook)
        {
            ThemeManager.SetMode(ThemeManager.ParseMode(current.General.Theme));
            LocalizationManager.SetLanguage(current.General.Language);
        }

        Log.Info("Options applied");
    }

    /// <summary>The running executable that autostart entries launch.</summary>
    internal static string ExePath
    {
        get
        {
            // The process path is used only when its file name is PELBEZO.exe, ignoring case; a
            // process such as testhost.exe falls back to PELBEZO.exe in the app folder.
            var path = Environment.ProcessPath;
            return path is not null
                && Path.GetFileName(path).Equals("PELBEZO.exe", StringComparison.OrdinalIgnoreCase)
                ? path
                : Path.Combine(AppPaths.AppDir, "PELBEZO.exe");
        }
    }

    // The folder path field has no browse button, so its value must exist before anything
    // downloads into it. A failure is only logged.
    private static void TryCreateFolder(string folder)
    {
        try
        {
            // An empty or whitespace path creates nothing; CreateDirectory does nothing for a
            // folder that already exists.
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the four listed exception types are caught; the commit carries on and uses the
            // path as typed.
            Log.Warn("Creating the default download folder failed", ex);
        }
    }

    public void PreviewTheme(string theme)
    {
        // Applies at once without saving; this class never reverts a preview.
        if (_applyLook)
            ThemeManager.SetMode(ThemeManager.ParseMode(theme));
    }

    public void PreviewLanguage(string language)
    {
        if (_applyLook)
            LocalizationManager.SetLanguage(language);
    }

    /// <summary>
    /// A new registration object is built for each check and each register call.
    /// </summary>
    public bool IsBrowserConnectionRegistered() =>
        new BrowserRegistration(_core.Paths).IsRegistered(AppPaths.AppDir);

    public void RegisterBrowserConnection() =>
        new BrowserRegistration(_core.Paths).Register(AppPaths.AppDir);

    /// <summary>Protects a password for storing in the settings file.</summary>
    public string ProtectSecret(string plainText) => SecretProtector.Protect(plainText);

    /// <summary>The site a proxy test opens over the connection.</summary>
    internal static string ProxyTestUrl =>
        ProductFeatures.HasWebsite ? ProductFeatures.WebsiteUrl : "https://www.microsoft.com/";

    /// <summary>Opens the test site through the proxy built from the editing values, over the real connection path.</summary>
    public async Task<ProxyTestResult> TestProxyAsync(ProxySettings proxy, string? password, CancellationToken ct)
    {
        // A throwaway copy of the editing values. A null password keeps the stored protected one,
        // otherwise the typed text is protected, so the factory sees the same shape as saved
        // settings. A null bypass list becomes empty.
        var settingsProxy = new ProxySettings
        {
            Mode = proxy.Mode,
            Host = proxy.Host,
            Port = proxy.Port,
            Username = proxy.Username,
            ProtectedPassword = password is null ? proxy.ProtectedPassword : SecretProtector.Protect(password),
            Bypass = proxy.Bypass?.ToList() ?? new List<string>(),
        };
        // The factory decides through useProxy whether the handler routes through the proxy at
        // all.
        var webProxy = ProxyFactory.Create(settingsProxy, out var useProxy);
        // No cookies and at most five redirects. ConnectTimeout bounds only setting up the
        // connection.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = useProxy,
            Proxy = webProxy,
            UseCookies = false,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            ConnectTimeout = ProxyConnectTimeout,
        };
        // A test hook that swaps the socket connect step and leaves the rest of the pipeline
        // unchanged.
        if (ProxyConnectCallback is not null)
            handler.ConnectCallback = ProxyConnectCallback;
        // The handler has its own using, so the client must not dispose it too. With an infinite
        // client timeout, a proxy that connects but never answers is waited on until ct cancels.
        using var http = new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        // HEAD asks only for headers, so no page body is downloaded.
        using var request = new HttpRequestMessage(HttpMethod.Head, ProxyTestUrl);
        request.Headers.TryAddWithoutValidation("User-Agent", _core.Settings.Current.Connection.UserAgent);
        var watch = Stopwatch.StartNew();
        try
        {
            // Returns once the headers arrive; the elapsed time covers the connect and the first
            // response.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            watch.Stop();
            // Any other code passes. A 403 or a 404 returns true with that code, because the site
            // was reached through the proxy.
            var code = (int)response.StatusCode;

            // 407 means the proxy wants credentials; 502, 503 and 504 mean the site could not be
            // reached through it. These fail the test; only 407 states a reason.
            if (code is 407 or 502 or 503 or 504)
                return new ProxyTestResult(
                    false,
                    watch.Elapsed,
                    code,
                    code == 407 ? ProxyTestFailure.AuthRequired : ProxyTestFailure.None);

            return new ProxyTestResult(true, watch.Elapsed, code, ProxyTestFailure.None);
        }
        catch (HttpRequestException ex)
        {
            Log.Info($"Proxy test failed: {ex.Message}");
            // StatusCode on the exception is null when no response arrived, so the result carries
            // no code in that case.
            return new ProxyTestResult(false, watch.Elapsed, (int?)ex.StatusCode, Classify(ex));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation not requested through ct, such as the connect deadline, is reported as
            // a timeout. If ct was cancelled, the exception goes on to the caller.
            Log.Info("Proxy test failed: the proxy did not answer in time");
            return new ProxyTestResult(false, watch.Elapsed, null, ProxyTestFailure.Timeout);
        }
    }

    /// <summary>Sorts a connection failure into the reason the dialog states.</summary>
    internal static ProxyTestFailure Classify(HttpRequestException ex)
    {
        // A 407 carried on the exception wins over any socket cause.
        if (ex.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            return ProxyTestFailure.AuthRequired;

        // The first SocketException in the inner chain decides. A refused connect wrapped in an
        // HttpRequestException gives Refused.
        for (var inner = (Exception?)ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is not System.Net.Sockets.SocketException socket)
                continue;
            return socket.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.HostNotFound
                    or System.Net.Sockets.SocketError.TryAgain
                    or System.Net.Sockets.SocketError.NoData => ProxyTestFailure.HostNotFound,
                System.Net.Sockets.SocketError.ConnectionRefused => ProxyTestFailure.Refused,
                System.Net.Sockets.SocketError.TimedOut => ProxyTestFailure.Timeout,
                _ => ProxyTestFailure.Network,
            };
        }

        // With no socket cause, a rejected proxy tunnel gives Tunnel and anything else gives
        // Network.
        return ex.HttpRequestError == HttpRequestError.ProxyTunnelError
            ? ProxyTestFailure.Tunnel
            : ProxyTestFailure.Network;
    }

    public void Dispose()
    {
        // Handlers added to ExtensionChanged stay in the delegate but are no longer raised.
        _state.Changed -= OnStateChanged;
    }
}

/// <summary>Adapts <see cref="ComponentManager"/> to the dialog's backend contract.</summary>
public sealed class CoreComponentsBackend : IComponentsBackend
{
    private readonly ComponentManager _components;

    public CoreComponentsBackend(ComponentManager components)
    {
        _components = components;
    }

    public ComponentStatus GetStatus(ComponentKind kind) => _components.GetStatus(kind);

    public string InstalledYtDlpChannel => _components.InstalledYtDlpChannel;

    public Task<string?> UpdateYtDlpAsync(IProgress<ComponentProgress>? progress, CancellationToken ct) =>
        _components.UpdateYtDlpAsync(progress, ct);

    public Task<bool> RollbackYtDlpAsync(CancellationToken ct) => _components.RollbackYtDlpAsync(ct);

    /// <summary>
    /// Install maps to EnsureAsync on the manager.
    /// </summary>
    public Task InstallAsync(ComponentKind kind, IProgress<ComponentProgress>? progress, CancellationToken ct) =>
        _components.EnsureAsync(kind, progress, ct);

    /// <summary>
    /// Handlers are stored on the manager itself, not on this adapter.
    /// </summary>
    public event Action<ComponentStatus>? StatusChanged
    {
        add => _components.StatusChanged += value;
        remove => _components.StatusChanged -= value;
    }
}

/// <summary>
/// The dialog's window effects: prompts, the folder picker, links, folders and the clipboard.
/// </summary>
public sealed class WindowSettingsShell : ISettingsShell
{
    /// <summary>
    /// Evaluated on every call, so dialogs attach to whichever window is current; it may return
    /// null.
    /// </summary>
    private readonly Func<Window?> _owner;

    public WindowSettingsShell(Func<Window?> owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// A destructive prompt uses the warning look; the answer is true only for a positive result.
    /// </summary>
    public bool Confirm(string title, string message, string? primaryText = null, bool destructive = false) =>
        MessageDialog.Show(
            _owner(),
            title,
            message,
            destructive ? MessageKind.Warning : MessageKind.Confirm,
            MessageButtons.YesNo,
            primaryText: primaryText).IsPositive;

    public void ShowError(string title, string message) =>
        MessageDialog.Show(_owner(), title, message, MessageKind.Error, MessageButtons.Ok);

    public string? PickFolder(string? initialFolder, string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // An initial folder is set only when it exists, so a stale path opens the picker at its
        // default.
        if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            dialog.InitialDirectory = initialFolder;

        var owner = _owner();
        // Without an owner the picker is shown unowned. Cancel or close gives null.
        return (owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true
            ? dialog.FolderName
            : null;
    }

    public void OpenUrl(string url)
    {
        try
        {
            // Shell execute opens the link in its default handler. The returned process, which may
            // be null, is disposed at once.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Only these three exception types are logged and shown; others reach the caller.
            Log.Warn("Opening a link failed", ex);
            ShowError(
                Loc.Get("S.Settings.OpenFailedTitle"),
                Loc.Format("S.Settings.OpenLinkFailed", BidiText.Embed(url)));
        }
    }

    public void OpenFolder(string path)
    {
        try
        {
            // A missing folder gets the same message as a failed launch and never starts Explorer.
            if (!Directory.Exists(path))
            {
                ShowError(Loc.Get("S.Settings.OpenFailedTitle"), Loc.Format("S.Settings.FolderMissing", BidiText.Embed(path)));
                return;
            }

            // The path is quoted so a path with spaces reaches Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Warn("Opening a folder failed", ex);
            ShowError(Loc.Get("S.Settings.OpenFailedTitle"), Loc.Format("S.Settings.FolderMissing", BidiText.Embed(path)));
        }
    }

    // Another process can hold the clipboard open for a moment; a contended write is retried a few
    // times and then left uncopied rather than crashing.
    public void CopyText(string text)
    {
        // Five tries in all. The first four COM failures yield and retry, and the fifth is logged
        // and dropped. copy: true keeps the text on the clipboard after the app exits.
        const int attempts = 5;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text, copy: true);
                break;
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < attempts - 1)
            {
                Thread.Yield();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Log.Warn("Copying to the clipboard failed", ex);
                break;
            }
        }
    }
}
