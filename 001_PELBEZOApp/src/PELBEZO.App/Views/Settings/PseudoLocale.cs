using System.Linq;
using System.Text;
using System.Windows;

namespace Pelbezo.App.Views.Settings;

/// <summary>
/// Pseudo-localization for manual QA. Every string in the live language catalog is
/// re-emitted expanded, in a dictionary layered ON TOP of the catalog (so it wins).
/// Hardcoded strings in XAML and code never reach this and stay untouched; that is
/// exactly what makes the expansion visible. The catalogs on disk are never modified.
/// </summary>
internal static class PseudoLocale
{
    /// <summary>
    /// Expands every catalog string reachable from <paramref name="app"/> and layers the
    /// result on top of the catalogs. Disposing the returned scope removes the layer again;
    /// calling <see cref="System.IDisposable.Dispose"/> twice is safe (idempotent).
    /// </summary>
    public static System.IDisposable Apply(Application app)
    {
        var pseudo = new ResourceDictionary();
        foreach (var dictionary in app.Resources.MergedDictionaries.Where(IsStrings).ToList())
        {
            foreach (System.Collections.DictionaryEntry entry in dictionary)
            {
                if (entry.Key is not string key || !key.StartsWith("S.", System.StringComparison.Ordinal))
                    continue;
                // A key defined in several catalogs is expanded once, from whichever value
                // currently wins the lookup.
                if (pseudo.Contains(key))
                    continue;
                // Looked up through the app, so the value that currently wins the
                // lookup is the one expanded.
                if (app.TryFindResource(key) is string text)
                    pseudo[key] = Expand(text);
            }
        }
        // Merged dictionaries added later take precedence in lookup, so appending the layer last
        // is what lets it override every catalog.
        app.Resources.MergedDictionaries.Add(pseudo);
        return new Scope(() => app.Resources.MergedDictionaries.Remove(pseudo));
    }

    private sealed class Scope: System.IDisposable
    {
        private System.Action? _dispose;

        public Scope(System.Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            _dispose?.Invoke();
            // Cleared only after a successful invoke; a throwing removal leaves the action in
            // place for another Dispose.
            _dispose = null;
        }
    }

    /// <summary>
    /// Doubles vowels outside <c>{…}</c> placeholders (for example <c>{0}</c> and
    /// <c>{name}</c>), so formatted strings keep working, and pads the result to 140% of
    /// the original length.
    /// </summary>
    internal static string Expand(string value)
    {
        // Empty strings stay empty, so blank labels are not padded.
        if (value.Length == 0)
            return value;
        var expanded = new StringBuilder(value.Length * 3 / 2);
        // Placeholders are parsed, not displayed: doubling their letters would change
        // the placeholder itself.
        var inPlaceholder = false;
        var arabicScript = false;
        foreach (var c in value)
        {
            expanded.Append(c);
            // An unmatched '{' leaves every later vowel undoubled.
            if (c == '{')
                inPlaceholder = true;
            else if (c == '}')
                inPlaceholder = false;
            else if (!inPlaceholder && "aeiouAEIOU".Contains(c))
                expanded.Append(c);
            // Arabic (U+0600–U+06FF) is padded with tatweel: appending Latin letters
            // would reorder inline and still look untranslated.
            if (c is >= '\u0600' and <= '\u06ff')
                arabicScript = true;
        }
        // For example, "Cancel" (6) doubles to "Caanceel" (8); the target is ceil(8.4) = 9, so one
        // 'w' is appended.
        var target = (int)System.Math.Ceiling(value.Length * 1.4);
        if (expanded.Length < target)
            expanded.Append(arabicScript ? 'ـ' : 'w', target - expanded.Length);
        return expanded.ToString();
    }

    private static bool IsStrings(ResourceDictionary dictionary)
    {
        var source = dictionary.Source;
        // Backslashes are normalized so file-style and pack-URI sources both match.
        return source is not null && source.OriginalString.Replace('\\', '/').Contains("/Localization/Strings.", System.StringComparison.OrdinalIgnoreCase);
    }
}
