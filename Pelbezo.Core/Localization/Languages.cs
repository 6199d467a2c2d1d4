using System.Globalization;

namespace Pelbezo.Core.Localization;

/// <summary>
/// The languages the UI ships string tables for, and how the language setting ("auto" or a code) becomes
/// one of them.
/// </summary>
public static class Languages
{
    /// <summary>The setting's value for "follow the Windows display language".</summary>
    public const string Auto = "auto";

    public static LanguageInfo English { get; } = new("en", "English", "English", isRtl: false);

    /// <summary>Segoe UI carries Arabic script on every supported Windows, so Arabic keeps the default font.</summary>
    public static LanguageInfo Arabic { get; } = new("ar", "العربية", "Arabic", isRtl: true);

    /// <summary>Every language in the order the language list shows them.</summary>
    public static IReadOnlyList<LanguageInfo> All { get; } = [English, Arabic];

    /// <summary>
    /// The language a code names: exactly ("ar"), in any case, or by its language part ("ar-EG", "en_US").
    /// <c>null</c> for anything else, "auto" included.
    /// </summary>
    public static LanguageInfo? Find(string? code)
    {
        var text = code?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        foreach (var language in All)
            if (string.Equals(language.Code, text, StringComparison.OrdinalIgnoreCase)) return language;
        var dash = text.IndexOfAny(['-', '_']);
        return dash > 0 ? Find(text[..dash]) : null;
    }

    /// <summary>The language a code names, or English when the UI has no table for it.</summary>
    public static LanguageInfo Get(string? code) => Find(code) ?? English;

    /// <summary>The language in effect: "auto" (or anything unknown) follows Windows where the UI has that language, else English.</summary>
    public static LanguageInfo Resolve(string? setting, CultureInfo windowsUiCulture)
    {
        var normalized = Normalize(setting);
        if (normalized != Auto) return Get(normalized);
        for (var culture = windowsUiCulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            if (Find(culture.Name) is { } language) return language;
        return English;
    }

    /// <summary>The setting as it is stored: "auto" or the code of a shipped language; anything else is "auto".</summary>
    public static string Normalize(string? setting) => Find(setting)?.Code ?? Auto;
}
