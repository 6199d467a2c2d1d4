using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Resources;
using System.Windows;
using WpfApp = System.Windows.Application;
using System.Windows.Markup;
using System.Windows.Media;
using Pelbezo.Core.Localization;

namespace Pelbezo.App.Localization;

/// <summary>
/// Applies the user's language preference: swaps the resource dictionary the whole UI reads its
/// strings from, flips every window to a right-to-left flow direction when that language is RTL,
/// and raises an event so a window can re-render copy that is not bound through XAML.
/// </summary>
/// <remarks>
/// •always swaps through <c>Application.Resources.MergedDictionaries</c>: replacing
///  <c>Current.Resources</c> whole would drop the dictionaries <c>App.xaml</c> merges in.
/// </remarks>
public static class LocalizationManager
{
    private static bool IsHangul(char c) => c is >= '가' and <= '힣';

    /// <summary>
    /// Inserts a word joiner between adjacent non-space characters wherever either one is a Hangul syllable, so Korean text only wraps at its spaces.
    /// </summary>
    internal static string JoinKoreanWords(string text)
    {
        if (!text.Any(IsHangul)) return text;
        var b = new StringBuilder(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            b.Append(text[i]);
            if (i + 1 < text.Length && !char.IsWhiteSpace(text[i]) && !char.IsWhiteSpace(text[i + 1])
                                    && (IsHangul(text[i]) || IsHangul(text[i + 1])))
                b.Append(WordJoiner);
        }

        return b.ToString();
    }

    /// <summary>
    /// Joins every character of a short quoted or bracketed span (closing mark at most 25 characters on, no format placeholders inside) with word joiners, so the span never wraps internally.
    /// </summary>
    internal static string JoinQuotedNames(string text)
    {
        if (text.IndexOfAny(['“', '「', '[' ]) < 0) return text;
        var b = new StringBuilder(text.Length * 2);
        var i = 0;
        while (i < text.Length)
        {
            var close = text[i] switch { '“' => '”', '「' => '」', '[' => ']', _ => '\0' };
            var end = close == '\0' ? -1 : text.IndexOf(close, i + 1);
            if (end > i && end - i <= 25 && text.IndexOfAny(['{', '}'], i, end - i + 1) < 0)
            {
                for (var j = i; j <= end; j++) { b.Append(text[j]); if (j < end) b.Append(WordJoiner); }
                i = end + 1;
            }
            else b.Append(text[i++]);
        }
        return b.ToString();
    }

    private static void ApplyLineBreakRules(ResourceDictionary dict, string code)
    {
        Func<string, string>? m = code switch
        {
            "ko" => JoinKoreanWords,
            "ja" or "zh-CN" or "zh-TW" => JoinQuotedNames,
            _ => null,
        };
        if (m is null) return;
        foreach (var key in dict.Keys.Cast<object>().ToArray())
            if (dict[key] is string v && m(v) is { } t && !ReferenceEquals(t, v)) dict[key] = t;
    }

    private const char WordJoiner = '\u2060';

    private static XmlLanguage NeutralLanguage => XmlLanguage.GetLanguage("en-US");

    /// <summary>
    /// The operating system's UI culture the Auto setting follows — captured before this app touches it.
    /// </summary>
    internal static CultureInfo WindowsUiCulture { get; } = CultureInfo.CurrentUICulture;

    // Made on first use, like the language below: the type initializer stays free of WPF objects, so view models
    // that format through Loc also run where no WPF is installed (the tests).
    private static Dictionary<string, ResourceDictionary>? _cache;

    private static Dictionary<string, ResourceDictionary> Cache => _cache ??= new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every localized-strings dictionary this assembly compiled in, as (language, catalog key, resource name) — read from the assembly's <c>.g.resources</c>, so a catalog added to the project is picked up with no code change here.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(string Code, string Key, string Resource)>> StringDictionaries =
        new(FindStringDictionaries);

    private static IReadOnlyList<(string Code, string Key, string Resource)> FindStringDictionaries()
    {
        var asm = typeof(LocalizationManager).Assembly;
        using var s = asm.GetManifestResourceStream(asm.GetName().Name + ".g.resources");
        if (s is null) return [];
        using var reader = new ResourceReader(s);
        return ReadStringDictionaries(reader);
    }

    internal static IReadOnlyList<(string Code, string Key, string Resource)> ReadStringDictionaries(ResourceReader reader)
    {
        const string Prefix = ResourcePrefix + ".", Ext = ".baml";
        var found = new List<(string, string, string)>();
        foreach (DictionaryEntry entry in reader)
            if (entry.Key is string n && n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && n.EndsWith(Ext, StringComparison.OrdinalIgnoreCase))
            {
                var resource = n[..^Ext.Length];
                var parts = resource[Prefix.Length..].Split('.');
                // Per-task catalogs sit between the prefix and the language code — the code is always last
                if (Languages.Find(parts[^1]) is not { } lang) continue;
                found.Add((lang.Code, string.Join('.', parts[..^1]), resource));
            }

        return found;
    }

    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// The language currently in effect.
    /// </summary>
    public static string Language { get; private set; } = "en";

    /// <summary>
    /// The stored preference: <c>auto</c> or a language code.
    /// </summary>
    public static string Setting { get; private set; } = "auto";

    /// <summary>
    /// The language in effect for the UI.
    /// </summary>
    public static LanguageInfo Current => Languages.Get(Language);

    public static bool IsRightToLeft => Current.IsRtl;

    public static FlowDirection FlowDirection => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// <see cref="XmlLanguage"/> assigned to <c>FrameworkElement.Language</c> — the lang/xml:lang the UI Automation client reads, which is what a screen reader picks its voice from.
    /// </summary>
    public static XmlLanguage XmlLanguage { get => _xmlLanguage ??= NeutralLanguage; private set => _xmlLanguage = value; }

    private static XmlLanguage? _xmlLanguage;

    /// <summary>
    /// The culture used to format numbers, dates and sizes.
    /// </summary>
    public static CultureInfo FormattingCulture { get; private set; } = CreateFormattingCulture("en");

    public const string English = "en";
    public const string Arabic = "ar";
    private const string ResourcePrefix = "localization/strings";

    /// <summary>
    /// Codes of every language the UI can present.
    /// </summary>
    public static IReadOnlyList<string> SupportedLanguages { get; } = Languages.All.Select(l => l.Code).ToArray();

    /// <summary>
    /// Pack URI of a language's main strings dictionary.
    /// </summary>
    internal static Uri DictionaryUri(string code) =>
        new("pack://application:,,,/PELBEZO;component/Localization/Strings." + code + ".xaml", UriKind.Absolute);

    /// <summary>
    /// Every strings dictionary compiled in for a language: the main one first, then per-task catalogs in ordinal key order.
    /// </summary>
    internal static IReadOnlyList<Uri> DictionaryUris(string code) =>
        StringDictionaries.Value
            .Where(d => string.Equals(d.Code, code, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Key.Length != 0 ? 1 : 0).ThenBy(d => d.Key, StringComparer.Ordinal)
            .Select(d => new Uri("pack://application:,,,/PELBEZO;component/" + d.Resource + ".xaml", UriKind.Absolute))
            .ToArray();

    public static void Initialize(string? setting)
    {
        RegisterWindowHandler();
        Apply(setting, force: true);
    }

    public static void SetLanguage(string? setting) => Apply(setting, force: false);

    /// <summary>
    /// Resolves a stored setting into an effective language code — convenient for callers that only need the effective code, not a live manager.
    /// </summary>
    public static string Resolve(string? setting) => Languages.Resolve(setting, WindowsUiCulture).Code;

    private static void Apply(string? setting, bool force)
    {
        var normalized = Languages.Normalize(setting);
        var info = Languages.Resolve(normalized, WindowsUiCulture);
        if (!force && info.Code == Language && normalized == Setting) return;

        var languageChanged = force || info.Code != Language;
        Setting = normalized;
        Language = info.Code;

        if (!languageChanged)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
            return;
        }

        XmlLanguage = info.IsRtl
            ? NeutralLanguage
            : System.Windows.Markup.XmlLanguage.GetLanguage(UiCultureName(info));
        FormattingCulture = CreateFormattingCulture(info.Code);
        var culture = new CultureInfo(UiCultureName(info));
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        if (WpfApp.Current is { } app)
        {
            SwapStrings(app, info.Code);
            ApplyFonts(app, info);
            foreach (Window window in app.Windows) ApplyToWindow(window);
        }

        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// English pins the <c>en-US</c> pack, the way the default language setting does.
    /// </summary>
    private static string UiCultureName(LanguageInfo info) => info.Code == English ? "en-US" : info.Code;

    /// <summary>
    /// A window binds strings with a bare <c>{DynamicResource}</c>, and WPF resolves that key by walking window → app → <c>MergedDictionaries</c>. So the catalog has to live in the merged dictionaries, and the previous language's strings dictionaries are removed before the new ones go in.
    /// </summary>
    private static void SwapStrings(WpfApp app, string code)
    {
        var fresh = new List<ResourceDictionary>();
        foreach (var uri in DictionaryUris(English))
            fresh.Add(Load(uri, English));
        if (!string.Equals(code, English, StringComparison.OrdinalIgnoreCase))
            foreach (var uri in DictionaryUris(code))
                fresh.Add(Load(uri, code));

        var merged = app.Resources.MergedDictionaries;
        var at = -1;
        for (var i = merged.Count - 1; i >= 0; i--)
            if (merged[i].Source is { } s && IsStringsDictionary(s))
            {
                merged.RemoveAt(i);
                at = i;
            }

        if (at < 0 || at > merged.Count) at = merged.Count;
        // Every catalog in this family lands where the old one sat, keeping whatever ordering the application declared around it.
        for (var i = 0; i < fresh.Count; i++) merged.Insert(at + i, fresh[i]);
    }

    private static ResourceDictionary Load(Uri uri, string code = English)
    {
        if (Cache.TryGetValue(uri.OriginalString, out var dictionary)) return dictionary;

        dictionary = new() { Source = uri };
        ApplyLineBreakRules(dictionary, code);
        Cache[uri.OriginalString] = dictionary;
        return dictionary;
    }

    private static bool IsStringsDictionary(Uri source)
    {
        var s = source.OriginalString.Replace('\\', '/');
        return s.Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase);
    }

    #region Sizing and digits

    /// <summary>
    /// Reduced-size families (captions, small, body) that Thai's floated vowels and tone marks force up another pixel.
    /// </summary>
    private static readonly string[] BoostedSizes = ["FontSize.Caption", "FontSize.Small", "FontSize.Body"];

    /// <summary>
    /// Applied as overrides rather than by editing the theme, which stays the single source of truth.
    /// </summary>
    private static void ApplyTextSizes(WpfApp app, LanguageInfo info)
    {
        foreach (var key in BoostedSizes) app.Resources.Remove(key);
        if (info.Code != "th") return;
        foreach (var key in BoostedSizes)
            if (app.TryFindResource(key) is double size)
                app.Resources[key] = size + 1;
    }

    #endregion

    #region Fonts and number formatting

    private static void ApplyFonts(WpfApp app, LanguageInfo info)
    {
        ApplyTextSizes(app, info);
        // Latin-script UIs keep the resource-theme defaults untouched
        if (info.UsesDefaultUiFont)
        {
            app.Resources.Remove("Font.UI");
            app.Resources.Remove("Font.Display");
            app.Resources.Remove("Font.Latin");
            return;
        }

        var family = new FontFamily(info.FontFamilyWithFallback);
        app.Resources["Font.UI"] = family;
        app.Resources["Font.Display"] = family;
        app.Resources["Font.Latin"] = info.FontFamilyWithFallback == "Segoe UI"
            ? family
            : new FontFamily("Segoe UI, " + info.FontFamily);
    }

    /// <summary>
    /// Arabic formats as <c>ar-EG</c> and English as <c>en-US</c>; a culture whose default calendar is not Gregorian switches to its Gregorian option, or falls back to <c>en-US</c> when it has none.
    /// </summary>
    private static CultureInfo CreateFormattingCulture(string code)
    {
        var requested = code == Arabic ? "ar-EG" : code == English ? "en-US" : code;
        var culture = (CultureInfo)CultureInfo.GetCultureInfo(requested).Clone();
        if (culture.DateTimeFormat.Calendar is not GregorianCalendar)
        {
            var gregorian = culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault();
            if (gregorian is not null) culture.DateTimeFormat.Calendar = gregorian;
            else culture = (CultureInfo)CultureInfo.GetCultureInfo("en-US").Clone();
        }
        return culture;
    }

    /// <summary>
    /// Registers, once, a Loaded handler for every window that stamps the current flow direction and language onto it.
    /// </summary>
    private static void RegisterWindowHandler()
    {
        if (_classHandlerRegistered) return;
        _classHandlerRegistered = true;
        // Re-stamp after Loaded: a window opened after a switch, or one that set its own values during load, still ends up with the current ones.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)((s, _) =>
        {
            if (s is Window w && (w.FlowDirection != FlowDirection || !Equals(w.Language, XmlLanguage)))
                ApplyToWindow(w);
        }));
    }

    private static bool _classHandlerRegistered;
    #endregion

    /// <summary>
    /// Stamps the current flow direction, language and Latin digit substitution onto a window — used when a window is constructed/shown directly rather than through a path that applies the manager to every open window.
    /// </summary>
    public static void ApplyToWindow(Window window)
    {
        window.FlowDirection = FlowDirection;
        window.Language = XmlLanguage;
        NumberSubstitution.SetSubstitution(window, NumberSubstitutionMethod.European);
    }

    /// <summary>
    /// <see cref="ApplyToWindow"/> for a framework element that is not a window, such as a popup's child tree, which does not inherit its owner's FlowDirection, Language, or NumberSubstitution.
    /// </summary>
    public static void ApplyToElement(FrameworkElement element)
    {
        element.FlowDirection = FlowDirection;
        element.Language = XmlLanguage;
        NumberSubstitution.SetSubstitution(element, NumberSubstitutionMethod.European);
    }
}
