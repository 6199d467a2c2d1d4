/*
 * Keeps the named scene factories in a list guarded by one lock. Register validates the name and
 * size, then replaces any entry with the same name regardless of case, and Unregister removes it.
 * Entries returns a copy, so callers can enumerate it without holding the lock. DiscoverProviders
 * reflects over an assembly once and invokes each parameterless static [SnapshotProvider] method,
 * which calls Register in turn. Filter picks entries whose names match comma-separated '*'/'?'
 * patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Pelbezo.App.DesignTools;

/// <summary>
/// Registry of deterministic snapshot scenes: named factories that build a framework element
/// from fixed data, so the snapshot CLI can render any page/state to a PNG.
/// </summary>
public static class SnapshotRegistry
{
    private static readonly List<SnapshotEntry> Items = [];
    private static readonly object Gate = new();
    /// <summary>
    /// Set on the first DiscoverProviders call and never cleared.
    /// </summary>
    private static bool _discovered;

    public static IReadOnlyList<SnapshotEntry> Entries
    {
        get
        {
            lock (Gate)
            {
                // A copy, so later Register or Unregister calls don't change a list a caller is
                // iterating.
                return Items.ToArray();
            }
        }
    }

    public static void Register(
        string name,
        Func<FrameworkElement> factory,
        double width,
        double height) =>
        Register(name, factory, width, height, false);

    public static void Register(
        string name,
        Func<FrameworkElement> factory,
        double width,
        double height,
        bool fitHeight)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Names may use only ASCII letters, digits, '.', '-' and '_'; an empty or blank name is
        // rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Any(static ch => !char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or '_')))
        {
            throw new ArgumentException("Snapshot names may only contain ASCII letters, digits, '.', '-' and '_'.", nameof(name));
        }
        if (width <= 0 || height <= 0 || double.IsNaN(width) || double.IsNaN(height))
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Snapshot size must be positive.");
        }

        lock (Gate)
        {
            // A re-registered name replaces the old entry and moves to the end of the list.
            Items.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            Items.Add(new SnapshotEntry(name, factory, width, height, fitHeight));
        }
    }

    public static bool Unregister(string name)
    {
        lock (Gate)
        {
            return Items.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        }
    }

    /// <summary>
    /// Registers every method marked <see cref="SnapshotProviderAttribute"/> in the assembly.
    /// Discovery runs once, so repeated calls are no-ops.
    /// </summary>
    public static void DiscoverProviders(System.Reflection.Assembly assembly)
    {
        lock (Gate)
        {
            if (_discovered)
            {
                return;
            }
            // The flag is set under the lock before scanning, so a second or concurrent caller
            // returns at once. The scan itself runs outside the lock, while providers call
            // Register, which takes Gate.
            _discovered = true;
        }

        foreach (Type type in assembly.GetTypes())
        {
            // Public and non-public static methods are checked; instance methods are never
            // considered.
            foreach (System.Reflection.MethodInfo method in type.GetMethods(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
            {
                if (method.GetCustomAttribute<SnapshotProviderAttribute>() is null)
                {
                    continue;
                }
                if (method.GetParameters().Length != 0)
                {
                    throw new InvalidOperationException($"[SnapshotProvider] method {type.Name}.{method.Name} must be parameterless.");
                }
                method.Invoke(null, null);
            }
        }
    }

    /// <summary>Scenes matching any of the wildcard patterns (<c>*</c>, <c>?</c>), case-insensitively.</summary>
    public static IReadOnlyList<SnapshotEntry> Filter(string patterns)
    {
        IReadOnlyList<SnapshotEntry> all = Entries;
        if (string.IsNullOrWhiteSpace(patterns))
        {
            return all;
        }
        string[] parts = patterns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An entry is kept if it matches at least one pattern; "main*,icons" selects all main
        // scenes plus icons.
        return all.Where(e => parts.Any(p => WildcardMatch(e.Name, p))).ToArray();
    }

    /// <summary>
    /// Example: "main.empty" against "m*y". 'm' matches, and '*' records star = 1 and match = 1.
    /// Each later mismatch retries with the star absorbing one more character, until 'y' matches
    /// the last character and the pattern ends.
    /// </summary>
    internal static bool WildcardMatch(string text, string pattern)
    {
        // Iterative '*'/'?' glob matching (no backtracking explosion).
        int ti = 0;
        int pi = 0;
        int star = -1;
        int match = 0;
        while (ti < text.Length)
        {
            // Characters are compared case-insensitively, and '?' matches any single character.
            if (pi < pattern.Length && (char.ToLowerInvariant(pattern[pi]) == char.ToLowerInvariant(text[ti]) || pattern[pi] == '?'))
            {
                ti++;
                pi++;
            }
            else if (pi < pattern.Length && pattern[pi] == '*')
            {
                // Remembers the star's position and where in the text it began matching, starting
                // with zero characters.
                star = pi++;
                match = ti;
            }
            else if (star >= 0)
            {
                // Backtracks: the last star takes one more text character and the pattern resumes
                // just after it.
                pi = star + 1;
                ti = ++match;
            }
            else
            {
                return false;
            }
        }
        // Trailing stars can match an empty remainder, so "main*" matches "main".
        while (pi < pattern.Length && pattern[pi] == '*')
        {
            pi++;
        }
        return pi == pattern.Length;
    }
}

/// <summary>
/// One registered scene, holding the values Register was given; FitHeight defaults to false.
/// </summary>
public sealed record SnapshotEntry(string Name, Func<FrameworkElement> Factory, double Width, double Height, bool FitHeight = false);
