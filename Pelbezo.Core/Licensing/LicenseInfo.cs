namespace Pelbezo.Core.Licensing;

/// <summary>A snapshot of the licence as the UI shows it; a new one is made on every change.</summary>
public sealed class LicenseInfo
{
    public LicenseState State { get; init; }

    /// <summary>Whole days of trial left, counting today; 0 once it is over.</summary>
    public int TrialDaysLeft { get; init; }

    public string? LicensedTo { get; init; }

    public string? Email { get; init; }

    /// <summary>The plan the key names ("Pro", "Lifetime"...), as the key spells it.</summary>
    public string? Edition { get; init; }

    public DateTime? IssuedAt { get; init; }

    /// <summary>When the licence ends; <c>null</c> for one that never does.</summary>
    public DateTime? ExpiresAt { get; init; }
}
