namespace Pelbezo.Core.Licensing;

/// <summary>The licence and trial gate every way of adding a download goes through.</summary>
public interface ILicenseService
{
    LicenseInfo Current { get; }

    /// <summary>False once the trial is over and no licence is active.</summary>
    bool CanDownload { get; }

    /// <summary>Checks and stores a key. <c>null</c> when it was accepted, otherwise why it was refused.</summary>
    string? Activate(string key);

    /// <summary>Forgets the stored key; the install falls back to whatever is left of its trial.</summary>
    void Deactivate();

    event Action<LicenseInfo>? Changed;
}
