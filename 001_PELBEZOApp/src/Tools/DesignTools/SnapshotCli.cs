/*
 * Turns the --snapshot command line into options: an output directory, de-duplicated lists of
 * themes, languages and scales, and an optional --only text. TryParse returns null when --snapshot
 * is absent, which lets the caller try other switches. It throws ArgumentException when a value is
 * missing or unknown. Flags match case-insensitively and the first occurrence wins. A following
 * argument that starts with "--" counts as a missing value. FileName builds the PNG name for one
 * combination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelbezo.Core.Localization;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// Parsed command line for --snapshot: renders snapshot scenes by themes × languages × scales
/// into PNGs.
/// </summary>
public sealed class SnapshotOptions
{
    public required string OutputDirectory { get; init; }

    /// <summary>
    /// These defaults apply only to direct construction; TryParse always sets every list.
    /// </summary>
    public IReadOnlyList<string> Themes { get; init; } = ["light"];

    public IReadOnlyList<string> Languages { get; init; } = ["en"];

    public IReadOnlyList<double> Scales { get; init; } = [1.0];

    /// <summary>
    /// Kept as raw text; null when --only is absent.
    /// </summary>
    public string? Only { get; init; }

    /// <returns><c>null</c> when <paramref name="args"/> carries no snapshot switch.</returns>
    public static SnapshotOptions? TryParse(IReadOnlyList<string> args)
    {
        int index = IndexOf(args, "--snapshot");
        if (index < 0)
        {
            return null;
        }
        // Catches "--snapshot --theme dark", where the next argument is another flag rather than a
        // directory.
        if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            throw new ArgumentException("--snapshot requires an output directory.");
        }

        // A relative path resolves against the current directory at parse time.
        string outputDirectory = Path.GetFullPath(args[index + 1]);
        return new SnapshotOptions
        {
            OutputDirectory = outputDirectory,
            Themes = Expand(Value(args, "--theme") ?? "light", ["light", "dark"], "--theme"),
            Languages = ExpandLanguages(Value(args, "--lang") ?? "en"),
            Scales = ParseScales(Value(args, "--scale") ?? "1"),
            Only = Value(args, "--only"),
        };
    }

    /// <summary>The PNG name for one scene/theme/language/scale combination.</summary>
    public static string FileName(string name, string theme, string lang, double scale) =>
        $"{name}_{theme}_{lang}@{scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}x.png";

    private static IReadOnlyList<string> Expand(string value, string[] allowed, string flag)
    {
        // Input is lower-cased first, so "Dark" is accepted; "both" and "all" return the whole
        // allowed list.
        string normalized = value.Trim().ToLowerInvariant();
        if (normalized is "both" or "all")
        {
            return allowed;
        }
        string[] parts = normalized.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string part in parts)
        {
            if (!allowed.Contains(part))
            {
                throw new ArgumentException($"{flag}: unknown value '{part}' (expected {string.Join(", ", allowed)} or both).");
            }
        }
        // Duplicates collapse in first-seen order: "dark,light,dark" becomes [dark, light].
        return parts.Distinct().ToArray();
    }

    private static IReadOnlyList<string> ExpandLanguages(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.Equals("both", StringComparison.OrdinalIgnoreCase))
        {
            // "both" is the fixed en + ar pair.
            return ["en", "ar"];
        }
        if (trimmed.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // "all" means every language code in the core language list.
            return Pelbezo.Core.Localization.Languages.All.Select(static l => l.Code).ToArray();
        }
        var codes = new List<string>();
        foreach (string part in trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Stores info.Code rather than the typed text, and skips a code already listed.
            LanguageInfo info = Pelbezo.Core.Localization.Languages.Find(part)
                ?? throw new ArgumentException($"--lang: unknown language '{part}' (expected a UI language code such as en, ar, zh-CN, or both / all).");
            if (!codes.Contains(info.Code))
            {
                codes.Add(info.Code);
            }
        }
        return codes;
    }

    private static IReadOnlyList<double> ParseScales(string value)
    {
        var scales = new List<double>();
        string[] parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string part in parts)
        {
            // A trailing x is optional: "1.5x" and "1.5" both give 1.5.
            string text = part.TrimEnd('x', 'X');
            // Invariant culture means the decimal point is always '.', which is also why the list
            // separator ',' can't clash with it.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double scale)
                || scale is < 0.5 or > 4)
            {
                throw new ArgumentException($"--scale: '{part}' is not a scale between 0.5 and 4.");
            }
            if (!scales.Contains(scale))
            {
                scales.Add(scale);
            }
        }
        // Input made only of commas yields no scales, so the default 1.0 is returned.
        return scales.Count == 0 ? [1.0] : scales;
    }

    private static int IndexOf(IReadOnlyList<string> args, string flag)
    {
        for (int i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    private static string? Value(IReadOnlyList<string> args, string flag)
    {
        int index = IndexOf(args, flag);
        if (index < 0)
        {
            return null;
        }
        if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            throw new ArgumentException($"{flag} requires a value.");
        }
        return args[index + 1];
    }
}
