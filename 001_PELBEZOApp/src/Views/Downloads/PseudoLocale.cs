using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace Pelbezo.App.Views.Downloads.Design;

/// <summary>
/// Pseudolocalisation for designs: every catalog entry re-served as an accented, padded twin,
/// so a layout can be checked for longer, non-English text.
///
/// The English strings are read back out of the application's string resources — the ones the
/// views bind through — and those exact keys are shadowed by a layer merged into the application
/// dictionary and removed again when the scene closes.
/// </summary>
public static class PseudoLocale
{
    /// <summary>The padding ratio — roughly 40% longer than the English.</summary>
    public const double Expansion = 0.4;

    private static ResourceDictionary? _layer;

    /// <summary>
    /// Wraps a scene's window factory so the strings are shadowed while the factory runs and for
    /// as long as the window (or page) stays open.
    /// </summary>
    public static Func<FrameworkElement> Long(Func<FrameworkElement> factory) => () => {
        Begin();
        try {
            FrameworkElement element = factory();
            if (element is Window window) {
                window.Closed += (_, _) => End();
            } else {
                // A page scene has no window to close; its unloading ends the layer.
                element.Unloaded += (_, _) => End();
            }
            return element;
        } catch {
            End();
            throw;
        }
    };

    /// <summary>Shadows every catalog string with its pseudolocalised twin, app-wide.</summary>
    public static void Begin()
    {
        End();
        var app = Application.Current;
        if (app is null) {
            return;
        }

        // The catalog's keys with their live values.
        var map = new Dictionary<object, string>();
        Collect(app.Resources, map);

        var layer = new ResourceDictionary();
        foreach ((object key, string source) in map) {
            layer[key] = Expand(source);
        }

        // Last in the chain, so it wins the lookups; Begin always ends first, so a re-entered
        // scene cannot strand a stale layer.
        app.Resources.MergedDictionaries.Add(layer);
        _layer = layer;
    }

    /// <summary>Puts the real catalog back — always safe to call.</summary>
    public static void End()
    {
        if (_layer is null) {
            return;
        }

        Application.Current?.Resources.MergedDictionaries.Remove(_layer);
        _layer = null;
    }

    /// <summary>
    /// The pseudolocalisation itself: every character accented where it can be, wrapped in
    /// brackets and padded by roughly 40%.
    /// </summary>
    public static string Expand(string text)
    {
        if (string.IsNullOrEmpty(text)) {
            return text;
        }

        var buffer = new StringBuilder(text.Length * 2);
        buffer.Append('[');
        foreach (char ch in text) {
            buffer.Append(Accent(ch));
        }

        int padding = (int)Math.Ceiling(text.Length * Expansion);
        buffer.Append(' ').Append('·', Math.Max(1, padding - 1)).Append(']');
        return buffer.ToString();
    }

    /// <summary>Latin vowels and a few consonants only; everything else passes through.</summary>
    private static char Accent(char ch) => ch switch {
        'a' => 'à', 'e' => 'é', 'i' => 'î', 'o' => 'ö', 'u' => 'ü', 'c' => 'ç', 'n' => 'ñ', 'y' => 'ý',
        'A' => 'Å', 'E' => 'É', 'I' => 'Î', 'O' => 'Ö', 'U' => 'Ü', 'C' => 'Ç', 'N' => 'Ñ',
        _ => ch,
    };

    /// <summary>
    /// The live string resources: the catalog's <c>S.*</c> keys, from the dictionary they are
    /// defined in and every merged one, with their current values.
    /// </summary>
    private static void Collect(ResourceDictionary dictionary, Dictionary<object, string> into)
    {
        foreach (ResourceDictionary merged in dictionary.MergedDictionaries) {
            Collect(merged, into);
        }

        foreach (DictionaryEntry entry in dictionary) {
            // The catalog's own keys only; "S.Format.*" entries are left alone.
            if (entry.Key is string key
                && key.StartsWith("S.", StringComparison.Ordinal)
                && !key.StartsWith("S.Format.", StringComparison.Ordinal)
                && entry.Value is string source) {
                into[key] = source;
            }
        }
    }
}
