using Pelbezo.App.Localization;
using Pelbezo.Core.Licensing;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// How the stored edition and expiry read, shared by Options → About and the window reached
/// from the toolbar, so both places say the same thing.
/// </summary>
internal static class LicenseTexts
{
    /// <summary>
    /// The edition name, translated for the known plans. An unrecognised plan keeps the
    /// server's own wording. Null when there is no plan, or when it is a lifetime plan
    /// without an expiry.
    /// </summary>
    public static string? Edition(LicenseInfo info)
    {
        var plan = info.Edition?.Trim();
        if (string.IsNullOrEmpty(plan)) return null;

        var key = plan!.ToLowerInvariant() switch
        {
            "pro" => "S.Registration.Edition.Pro",
            "personal" => "S.Registration.Edition.Personal",
            "monthly" => "S.Registration.Edition.Monthly",
            "annual" or "yearly" => "S.Registration.Edition.Annual",
            "lifetime" => "S.Registration.Edition.Lifetime",
            _ => null,
        };

        // A lifetime plan without an expiry is already said by Validity; naming it twice adds nothing.
        if (key == "S.Registration.Edition.Lifetime" && info.ExpiresAt is null) return null;

        return key is null ? Loc.Format("S.License.Edition", plan) : Loc.Get(key);
    }

    /// <summary>
    /// "Valid until …" with the expiry date, or the lifetime wording when there is none.
    /// </summary>
    public static string Validity(LicenseInfo info)
        => info.ExpiresAt is { } end
            ? Loc.Format("S.License.ValidUntil", Loc.Date(end))
            : Loc.Get("S.License.Lifetime");

    /// <summary>
    /// The edition and the validity, joined by a middle dot.
    /// </summary>
    public static string Details(LicenseInfo info)
    {
        var edition = Edition(info);
        return edition is null ? Validity(info) : edition + "  ·  " + Validity(info);
    }
}
