using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Third-party notices tab: browse the bundled licence texts.</summary>
/// <remarks>
/// The list comes from the side-car folder, so whatever it ships is what is shown.
/// </remarks>
public sealed class ThirdPartyNoticesViewModel : ViewModelBase
{
    /// <summary>Licence files whose names are not self-explanatory.</summary>
    private static readonly Dictionary<string, (string Subject, string Kind)> Known
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["dotnet-LICENSE"] = (".NET", "MIT License"),
            ["dotnet-THIRD-PARTY-NOTICES"] = (".NET", "S.About.RuntimeNotices"),
            ["QuickJS-NG-LICENSE"] = ("QuickJS-NG", "MIT License"),
            ["Deno-LICENSE"] = ("Deno", "MIT License"),
            ["yt-dlp-LICENSE"] = ("yt-dlp", "The Unlicense"),
            ["GPL-3.0"] = ("S.About.YtDlpWindows", "GNU GPL 3.0"),
            ["LGPL-3.0"] = ("FFmpeg", "GNU LGPL 3.0"),
            ["Inno-Setup-LICENSE"] = ("Inno Setup", "Inno Setup License"),
        };

    private readonly INoticesSource _source;
    private readonly ISettingsShell _shell;
    private NoticeFile? _selected;
    private RelayCommand? _openFolder;
    private string _text = "";

    public ThirdPartyNoticesViewModel(INoticesSource source, ISettingsShell shell)
    {
        _source = source;
        _shell = shell;

        // The side-car can disappear or be unreadable (antivirus, a moved install); the tab
        // then shows nothing rather than taking the whole settings window down.
        try { Files = source.List(); }
        catch (System.Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Listing the licence texts failed", exception);
            Files = System.Array.Empty<NoticeFile>();
        }
        // This is null when the folder is empty or could not be listed.
        SelectedFile = Files.FirstOrDefault();
    }

    /// <summary>The licence folder beside the application.</summary>
    public static string DefaultFolder => System.IO.Path.Combine(AppPaths.AppDir, "licenses");

    public IReadOnlyList<NoticeFile> Files { get; }
    public bool HasFiles => Files.Count > 0;
    public string FolderPath => _source.FolderPath;

    /// <summary>The file whose text is shown; selecting one loads it.</summary>
    public NoticeFile? SelectedFile
    {
        get => _selected;
        set
        {
            // Set returns false when the value is unchanged, so re-selecting the same file does
            // not read it again.
            if (!Set(ref _selected, value)) return;
            // A null selection, as with an empty folder, clears the text instead of reading.
            Text = value is null ? "" : Load(value);
            // Caption and IsProse derive from the selection, so they are raised only after it
            // changes.
            Raise(nameof(SelectedCaption), nameof(IsProse));
        }
    }

    /// <summary>The selected text, verbatim; the notices page is read, not edited.</summary>
    public string Text { get => _text; private set => Set(ref _text, value); }

    /// <summary>Opens the side-car folder, for those who want the files themselves.</summary>
    public ICommand OpenFolderCommand => _openFolder ??= new RelayCommand(
        () => _shell.OpenFolder(FolderPath));

    private string Load(NoticeFile file)
    {
        try { return _source.Read(file); }
        catch (System.Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Reading {file.FileName} failed", exception);
            // A failed read shows an empty page but keeps the selection, so the list stays usable.
            return "";
        }
    }

    /// <summary>
    /// Turns a file name into a list entry. Known licences get their subject and kind;
    /// everything else falls back to its own name, so an unfamiliar file still appears.
    /// </summary>
    public static NoticeFile Describe(string fileName)
    {
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        // Checked before the Known table, so any stem starting THIRD-PARTY becomes the prose
        // overview. Only prose files sort ahead of the licences in Order.
        if (stem.StartsWith("THIRD-PARTY", System.StringComparison.OrdinalIgnoreCase))
            return new(Loc.Get("S.About.ThirdParty"), fileName, Loc.Get("S.About.NoticesOverview"), IsProse: true);
        // The lookup ignores case through the dictionary's comparer. Subject and Kind may each be
        // a string-module key or literal text.
        if (Known.TryGetValue(stem, out var known))
            return new(Resolve(known.Subject), fileName, Resolve(known.Kind), IsProse: false);

        // Generic pattern: <Name>-THIRD-PARTY-NOTICES and <Name>-LICENSE / -COPYING / -NOTICE.
        const string notices = "-THIRD-PARTY-NOTICES";
        // Tested before the suffix loop. For example, "Foo-THIRD-PARTY-NOTICES" drops the
        // 20-character suffix and becomes subject "Foo".
        if (stem.EndsWith(notices, System.StringComparison.OrdinalIgnoreCase))
            return new(Readable(stem[..^notices.Length]), fileName, Loc.Get("S.About.RuntimeNotices"), IsProse: false);
        // The first matching suffix wins and only one suffix is removed, so "Foo-LICENSE" gives
        // "Foo" and the kind is left null.
        foreach (var suffix in new[] { "-LICENSE", "-LICENCE", "-COPYING", "-NOTICE", "_LICENSE" })
            if (stem.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
            {
                return new(Readable(stem[..^suffix.Length]), fileName, null, IsProse: false);
            }
        return new(Readable(stem), fileName, null, IsProse: false);
    }

    /// <summary>The overview first, then the licences by subject.</summary>
    public static IReadOnlyList<NoticeFile> Order(IEnumerable<NoticeFile> files)
        => files.OrderBy(n => !n.IsProse ? 1 : 0)
                .ThenBy(n => n.Title, System.StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(n => n.Caption, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();

    /// <summary>
    /// Spaces out a file name made of dash- or underscore-separated parts ("Inno-Setup").
    /// Applied only when there are several parts and every part starts with a capital and
    /// holds no digit; otherwise the name is kept untouched.
    /// </summary>
    internal static string Readable(string name)
    {
        // Empty entries are dropped, so p[0] always exists. An empty name yields no parts and
        // comes back unchanged. Example: "Inno_Setup" gives "Inno Setup", while "yt-dlp" is kept
        // because "yt" is lowercase.
        var parts = name.Replace('_', '-').Split('-', System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1 || !parts.All(p =>
                char.IsUpper(p[0]) && !p.Any(char.IsDigit)))
            return name;
        return string.Join(' ', parts);
    }

    /// <summary>Text that begins with "S." is a string-module key; anything else is literal text.</summary>
    private static string Resolve(string keyOrText)
        => keyOrText.StartsWith("S.", System.StringComparison.Ordinal) ? Loc.Get(keyOrText) : keyOrText;

    public string? SelectedCaption => _selected?.Caption;
    /// <summary>
    /// The comparison with true makes a null selection count as not prose.
    /// </summary>
    public bool IsProse => _selected?.IsProse == true;
}
