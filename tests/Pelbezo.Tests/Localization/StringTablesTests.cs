using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Pelbezo.Tests.Localization;

/// <summary>
/// Loc.Get falls back to the key itself, so a key missing from a string table shows up in a window as "S.Foo.Bar"
/// and nothing else notices. These tests read every key the App's C# and XAML use and look for it in both tables
/// (Localization/Strings.en.xaml and Strings.ar.xaml), and check that each Loc.Format string has exactly the
/// placeholders its callers pass arguments for.
/// </summary>
public sealed class StringTablesTests
{
    /// <summary>
    /// FindRepoRoot walks up from the test output folder to the folder that holds Pelbezo.sln.
    /// </summary>
    private static readonly string Src = Path.Combine(FindRepoRoot(), "001_PELBEZOApp", "src");
    private static readonly string TableDir = Path.Combine(Src, "PELBEZO.App", "Localization");

    /// <summary>A whole key in a string literal or attribute value: "S.Options.Title".</summary>
    private static readonly Regex KeyLiteral = new(@"""(S\.[A-Za-z0-9_.]*[A-Za-z0-9_])""");

    /// <summary>A key prefix the code completes at run time: "S.Column." + key.</summary>
    private static readonly Regex KeyPrefix = new(@"""(S\.[A-Za-z0-9_.]*\.)""\s*\+");

    /// <summary>A key in a XAML resource reference: {DynamicResource S.Options.Title}.</summary>
    private static readonly Regex XamlReference = new(@"\{(?:Dynamic|Static)Resource\s+(?:ResourceKey=)?(S\.[A-Za-z0-9_.]+)\s*\}");

    /// <summary>
    /// This matches composite format items such as {0}, {1,5} or {2:N1}. Group 1 is the argument
    /// index.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:[,:][^}]*)?\}");

    /// <summary>
    /// What each concatenated prefix is completed with, followed from the code that builds the key. A new prefix in
    /// the code fails <see cref="Every_used_key_is_in_both_tables"/> until it is listed here.
    /// </summary>
    private static readonly Dictionary<string, Func<IEnumerable<string>>> Completions = new()
    {
        // CoreMediaPickerBackend, ToastModel, MediaSnapshots: built-in categories (Category.CreateDefaults).
        ["S.Category."] = () => ["General", "Compressed", "Documents", "Music", "Programs", "Video"],
        // GridViewColumnManager.Title: the download list's columns.
        ["S.Column."] = () => ArrayItems("PELBEZO/ViewModels/Main/DownloadRowComparer.cs", "Columns"),
        // DayToggle.Label: Day.ToString()[..3].
        ["S.Day."] = () => Enum.GetNames<DayOfWeek>().Select(d => d[..3]),
        // PowerCountdownWindow.Key(part): "S.Power." + part + "." + action.
        ["S.Power."] = () => from part in new[] { "Headline", "Message", "Now" }
                             from action in new[] { "Hibernate", "Sleep", "Exit", "Shutdown" }
                             select part + "." + action,
        // UpdateViewModel.Detail: "S.AppUpdate.Error." + _failure.
        ["S.AppUpdate.Error."] = () => EnumMembers("PELBEZO/Services/Integration/UpdateNetworking.cs", "UpdateFailure"),
    };

    [Fact]
    public void Every_used_key_is_in_both_tables()
    {
        var used = UsedKeys(out var unknownPrefixes);
        var problems = new List<string>();
        if (unknownPrefixes.Count > 0)
            problems.Add("Keys built from a prefix StringTablesTests.Completions doesn't list (add what completes them there):\n"
                         + string.Join("\n", unknownPrefixes));
        foreach (var lang in new[] { "en", "ar" })
        {
            var table = Table(lang);
            // Each missing key is listed with the first file that uses it, sorted so the message
            // stays stable from run to run.
            var missing = used.Where(u => !table.ContainsKey(u.Key)).Select(u => $"{u.Key}   (used in {u.Value})").Order().ToList();
            if (missing.Count > 0)
                problems.Add($"{missing.Count} keys are used but missing from Localization/Strings.{lang}.xaml:\n" + string.Join("\n", missing));
        }
        Assert.True(problems.Count == 0, string.Join("\n\n", problems));
    }

    [Fact]
    public void Both_tables_have_the_same_keys()
    {
        var en = Table("en").Keys.ToHashSet();
        var ar = Table("ar").Keys.ToHashSet();
        Assert.True(en.SetEquals(ar),
            "Only in Strings.en.xaml: " + string.Join(", ", en.Except(ar)) + "\nOnly in Strings.ar.xaml: " + string.Join(", ", ar.Except(en)));
    }

    [Fact]
    public void Format_strings_have_a_placeholder_for_each_argument_their_callers_pass()
    {
        var wrong = new List<string>();
        foreach (var (key, args, file) in FormatCalls())
            foreach (var lang in new[] { "en", "ar" })
                if (Table(lang).TryGetValue(key, out var text))
                {
                    // An index may appear more than once, but the distinct set must be exactly
                    // 0..args−1. "{0} of {1}" with 2 arguments passes. "{1}" alone with 1 argument
                    // fails.
                    var indexes = Placeholder.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
                    if (!indexes.SequenceEqual(Enumerable.Range(0, args)))
                        wrong.Add($"{key} ({lang}): \"{text}\", but {file} passes {args} argument(s)");
                }
        Assert.True(wrong.Count == 0, "Format strings whose placeholders don't match their callers:\n" + string.Join("\n", wrong.Distinct()));
    }

    /// <summary>Every key used anywhere under src, with the first file that uses it.</summary>
    private static Dictionary<string, string> UsedKeys(out List<string> unknownPrefixes)
    {
        var used = new Dictionary<string, string>(StringComparer.Ordinal);
        unknownPrefixes = [];
        foreach (var (file, text) in Sources())
        {
            // Quoted keys are found in both C# literals and XAML attribute values.
            var matches = KeyLiteral.Matches(text).Select(m => m.Groups[1].Value);
            if (file.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                matches = matches.Concat(XamlReference.Matches(text).Select(m => m.Groups[1].Value));
            // A prefix with no entry in Completions is reported, not skipped, because the keys
            // built from it could not be checked otherwise.
            foreach (Match m in KeyPrefix.Matches(text))
                if (Completions.TryGetValue(m.Groups[1].Value, out var complete))
                    matches = matches.Concat(complete().Select(s => m.Groups[1].Value + s));
                else
                    unknownPrefixes.Add($"\"{m.Groups[1].Value}\" in {file}");
            // TryAdd keeps the first file seen for each key.
            foreach (var key in matches) used.TryAdd(key, file);
        }

        // Loc.NumberStyle reads these through Get, and Loc.Duration through its own Format.
        foreach (var key in new[] { "S.Format.Unit.B", "S.Format.Speed", "S.Format.Percent", "S.Format.Duration.Sec" })
            Assert.Contains(key, used.Keys);
        return used;
    }

    /// <summary>Each Loc.Format call (or Format inside Loc) with a literal key: the key and how many arguments follow it.</summary>
    private static IEnumerable<(string Key, int Args, string File)> FormatCalls()
    {
        // The pattern takes Loc.Format( and a bare Format( (one not after a letter, digit,
        // underscore or dot), so calls inside Loc count but string.Format( does not.
        foreach (var (file, text) in Sources().Where(s => s.File.EndsWith(".cs", StringComparison.Ordinal)))
            foreach (Match call in Regex.Matches(text, @"(?:\bLoc\.|(?<![\w.]))Format\("))
            {
                // The first argument holds the key. Everything after it counts toward the expected
                // placeholders.
                var args = Arguments(text, call.Index + call.Length);
                // An empty argument list means the closing parenthesis was never found, so there
                // is nothing to check.
                if (args.Count == 0) continue;
                foreach (Match key in KeyLiteral.Matches(args[0]))
                    yield return (key.Groups[1].Value, args.Count - 1, file);
            }
    }

    /// <summary>Splits a call's arguments at top-level commas, from just after its opening parenthesis.</summary>
    private static List<string> Arguments(string text, int start)
    {
        var args = new List<string>();
        // depth tracks nested brackets, so only commas at depth 0 separate arguments.
        int depth = 0, from = start;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '"' or '\'')
            {
                // Skip a string or char literal; a backslash escapes the next character.
                for (i++; i < text.Length && text[i] != c; i++)
                    if (text[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0)
            {
                // Because of the &&, depth is decremented only for a closing bracket. One that
                // finds depth at 0 is the call's own parenthesis and ends the last argument.
                args.Add(text[from..i]);
                return args;
            }
            else if (c == ',' && depth == 0)
            {
                args.Add(text[from..i]);
                from = i + 1;
            }
        }
        // The text ran out before the call closed, so whatever arguments were gathered are
        // returned.
        return args;
    }

    /// <summary>
    /// The string tables themselves are left out, so their own keys never count as used. Paths use
    /// forward slashes so messages read the same on every OS.
    /// </summary>
    private static IEnumerable<(string File, string Text)> Sources() =>
        Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs", StringComparison.Ordinal) || f.EndsWith(".xaml", StringComparison.Ordinal))
            .Where(f => !f.StartsWith(TableDir + Path.DirectorySeparatorChar + "Strings.", StringComparison.Ordinal))
            .Select(f => (Path.GetRelativePath(Src, f).Replace('\\', '/'), File.ReadAllText(f)));

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = [];

    private static Dictionary<string, string> Table(string lang)
    {
        // The cache is static and shared by every test, and the lock lets concurrent callers load
        // each table only once.
        lock (Tables)
        {
            if (Tables.TryGetValue(lang, out var table)) return table;
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var doc = XDocument.Load(Path.Combine(TableDir, $"Strings.{lang}.xaml"));
            // ToDictionary throws on a duplicate or missing x:Key, so such a table fails every
            // test that reads it.
            return Tables[lang] = doc.Root!.Elements().ToDictionary(e => (string)e.Attribute(x + "Key")!, e => e.Value);
        }
    }

    /// <summary>
    /// This finds "field = new … { … }" and takes each quoted word. The first closing brace ends
    /// the list.
    /// </summary>
    private static IEnumerable<string> ArrayItems(string file, string field) =>
        Regex.Matches(Regex.Match(File.ReadAllText(Path.Combine(Src, file)), field + @"\s*=\s*new[^{]*\{(?<items>[^}]*)\}").Groups["items"].Value,
            @"""(\w+)""").Select(m => m.Groups[1].Value);

    /// <summary>
    /// Every capitalised identifier in the enum body counts as a member. The body ends at its first
    /// closing brace.
    /// </summary>
    private static IEnumerable<string> EnumMembers(string file, string name) =>
        Regex.Matches(Regex.Match(File.ReadAllText(Path.Combine(Src, file)), @"enum\s+" + name + @"\s*\{(?<body>[^}]*)\}").Groups["body"].Value,
            @"\b([A-Z]\w*)\b").Select(m => m.Groups[1].Value);

    private static string FindRepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Pelbezo.sln"))) return dir.FullName;
        // This fails loudly when the tests run outside a checkout, rather than searching an
        // unrelated folder.
        throw new DirectoryNotFoundException("No Pelbezo.sln above " + AppContext.BaseDirectory);
    }
}
