using Pelbezo.Core.Licensing;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Everything the About dialog needs from the main window without naming WPF types.</summary>
public interface ILicenseBackend
{
    LicenseInfo Current { get; }

    LicenseKeyCheck Verify(string key);

    string Activate(string key);
    void Deactivate();

    event Action<LicenseInfo>? Changed;
}
