using Pelbezo.Core.Licensing;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Everything the Options dialog needs from the main window, as an interface so the
/// view model can be driven from a test without a window or the network.</summary>
public interface IOptionsBackend
{
    AppSettings Snapshot();
    void Commit(AppSettings draft);
    void PreviewTheme(string theme);
    void PreviewLanguage(string language);

    ExtensionStatus Extension { get; }
    event Action? ExtensionChanged;
    bool IsBrowserConnectionRegistered();
    void RegisterBrowserConnection();

    Task<ProxyTestResult> TestProxyAsync(Core.Settings.ProxySettings proxy, string? password, CancellationToken ct);
    string ProtectSecret(string plainText);

    IComponentsBackend Components { get; }
    LicenseInfo License { get; }
}
