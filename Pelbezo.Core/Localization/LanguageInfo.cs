namespace Pelbezo.Core.Localization;

/// <summary>One language the UI ships a string table for, with what the UI needs to lay it out.</summary>
public sealed class LanguageInfo
{
    /// <summary>The UI font every Latin-script language uses; a language that names another brings its own.</summary>
    public const string DefaultUiFont = "Segoe UI";

    public LanguageInfo(string code, string nativeName, string englishName, bool isRtl, string fontFamily = DefaultUiFont)
    {
        Code = code;
        NativeName = nativeName;
        EnglishName = englishName;
        IsRtl = isRtl;
        FontFamily = fontFamily;
    }

    /// <summary>The code the setting stores and the string tables are named by ("en", "ar").</summary>
    public string Code { get; }

    /// <summary>The language's name in itself, so the user can find theirs without reading the current UI.</summary>
    public string NativeName { get; }

    public string EnglishName { get; }

    public bool IsRtl { get; }

    public string FontFamily { get; }

    /// <summary>The font list WPF takes, ending in the default UI font for characters the language's own font lacks.</summary>
    public string FontFamilyWithFallback => UsesDefaultUiFont ? DefaultUiFont : FontFamily + ", " + DefaultUiFont;

    public bool UsesDefaultUiFont => string.Equals(FontFamily, DefaultUiFont, StringComparison.OrdinalIgnoreCase);
}
