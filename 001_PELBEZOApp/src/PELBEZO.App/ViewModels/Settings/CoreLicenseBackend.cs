using Pelbezo.Core.Licensing;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>The About and registration pages' view of the real licence service: the key is checked here first, so the page can say what is wrong with it before anything is stored.</summary>
public sealed class CoreLicenseBackend(ILicenseService license) : ILicenseBackend
{
    public LicenseInfo Current => license.Current;

    public LicenseKeyCheck Verify(string key) => LicenseKeyCheck.Verify(key);

    /// <summary><c>null</c> when the key was accepted, otherwise the service's reason.</summary>
    public string Activate(string key) => license.Activate(key)!;

    public void Deactivate() => license.Deactivate();

    public event Action<LicenseInfo>? Changed
    {
        add => license.Changed += value;
        remove => license.Changed -= value;
    }
}
