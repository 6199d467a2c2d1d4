namespace Pelbezo.Core.Licensing;

/// <summary>
/// Where the install stands. Callers of two generations name the same states differently, so
/// <see cref="Expired"/> is <see cref="TrialExpired"/> and <see cref="Valid"/> is <see cref="Licensed"/>.
/// </summary>
public enum LicenseState
{
    /// <summary>Inside the trial: downloads work, days are counting down.</summary>
    Trial,

    /// <summary>The trial is over and no licence is active: nothing new can be downloaded.</summary>
    TrialExpired,

    /// <summary>Same as <see cref="TrialExpired"/>.</summary>
    Expired = TrialExpired,

    /// <summary>A signed licence key is active.</summary>
    Licensed,

    /// <summary>Same as <see cref="Licensed"/>.</summary>
    Valid = Licensed,
}
