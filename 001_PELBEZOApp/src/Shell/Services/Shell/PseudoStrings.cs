using System.Windows;

namespace Pelbezo.App.Services.Shell;

/// <summary>Launch-time pseudolocalization of the string tables.</summary>
internal static class PseudoStrings
{
    /// <summary>Overlays every <c>S.*</c> entry of the loaded string tables, except the <c>S.Format.*</c>
    /// ones, with a longer copy. Disposing removes the overlay and restores the base tables.</summary>
    public static IDisposable Apply()
    {
        var app = System.Windows.Application.Current ?? throw new InvalidOperationException("No application.");
        var overlay = new ResourceDictionary();
        foreach (var dict in app.Resources.MergedDictionaries
                     .Where(d => (d.Source?.OriginalString.Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase)) == true))
        {
            foreach (var key in dict.Keys.OfType<string>())
            {
                if (!key.StartsWith("S.", StringComparison.Ordinal) || key.StartsWith("S.Format.", StringComparison.Ordinal)) continue;
                if (dict[key] is string text) overlay[key] = Lengthen(text);
            }
        }
        // Added last because WPF gives later merged dictionaries precedence, so the overlay's
        // copies shadow the base tables.
        app.Resources.MergedDictionaries.Add(overlay);
        return new Scope(() => app.Resources.MergedDictionaries.Remove(overlay));
    }

    /// <summary>Doubles every vowel, and every third letter above U+024F: <c>Delete</c> becomes
    /// <c>Deeleetee</c>. Text inside braces is left alone so placeholders stay valid.</summary>
    public static string Lengthen(string text)
    {
        // Only a capacity guess; the builder grows if the output runs longer.
        var result = new System.Text.StringBuilder(text.Length * 3 / 2);
        int escaped = 0, letters = 0;
        foreach (var c in text)
        {
            result.Append(c);
            if (c == '{') escaped++;
            else if (c == '}' && escaped > 0) escaped--;
            if (escaped > 0 || !char.IsLetter(c)) continue;
            // Only letters outside braces are counted, so the every-third rule runs over the
            // visible text alone.
            letters++;
            const string vowels = "aeiouAEIOU";
            bool isVowel = vowels.Contains(c);
            bool isBeyondLatin = !isVowel && c > '\u024f'; // beyond the Latin Extended-B block
            if (isVowel || (isBeyondLatin && letters % 3 == 0)) result.Append(c);
        }
        return result.ToString();
    }

    private sealed class Scope : IDisposable
    {
        private Action? _dispose;
        public Scope(Action dispose) { _dispose = dispose; }
        /// <summary>
        /// Clearing the action makes a second Dispose a no-op, so the overlay is removed only once.
        /// </summary>
        public void Dispose() { _dispose?.Invoke(); _dispose = null; }
    }
}
