using Pelbezo.App.Localization;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The product's website and privacy policy — the two links the options dialog points at. A build may set
/// them at startup; a link with no target is simply left out.
/// </summary>
internal static class ProductFeatures
{
    /// <summary>Whether the product ships its key activation.</summary>
    public static bool LicensingEnabled { get; set; } = true;
    public static string WebsiteUrl { get; set; } = "https://downloader.example";
    public static string PrivacyUrl { get; set; } = "https://downloader.example/privacy/";
    public static bool HasWebsite => !string.IsNullOrWhiteSpace(WebsiteUrl);
    public static bool HasPrivacyPolicy => !string.IsNullOrWhiteSpace(PrivacyUrl);
}
