using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

/// One category a download can be filed under.
public sealed record CategoryOption(string Key, string Name)
{
    public override string ToString() => Name;
}

/// One queue a download can wait in.
public sealed record QueueOption(string Id, string Name, bool IsMain)
{
    public override string ToString() => Name;
}

/// One thing that can happen when a download is done.
public sealed record CompletionOption(CompletionAction Action, string Name)
{
    public override string ToString() => Name;
}

/// The choices the download windows offer, and the folders worth suggesting in them.
///
/// These live apart from the windows' models so every dialog offers exactly the same things,
/// and so the view models can be tested without a window on screen.
public static class DownloadOptions
{
    public static IReadOnlyList<CategoryOption> Categories(IDownloadsServices services) =>
        services.Settings.Categories
                .Select(c => new CategoryOption(c.Key, DownloadText.CategoryName(c)))
                .ToArray();

    public static IReadOnlyList<QueueOption> Queues(IDownloadsServices services) =>
        services.Queues
                .OrderBy(q => q.Id == "main" ? 0 : q.Id == "sync" ? 1 : 2)
                .Select(q => new QueueOption(q.Id, DownloadText.QueueName(q), q.Id == "main"))
                .ToArray();

    /// <summary>
    /// Where downloads have been going lately, newest first, without a repeat and without a
    /// folder that has since been moved or taken away - suggesting one of those would only ask the
    /// person to say where it went. This checks which of the recent folders still exist, so it has
    /// to be kept off the window's own thread - <see cref="RecentFoldersAsync"/> does that, and this
    /// synchronous form is for tests and a caller with no window to keep responsive.
    /// </summary>
    public static IReadOnlyList<string> RecentFolders(IDownloadsServices services, int max = 10) =>
        Build(RecentCandidates(services), SettingsFolders(services, int.MaxValue), services.DirectoryExists, max);

    /// <summary>
    /// The same folders, the same order, but with the existence checks done on the background
    /// work's thread rather than the window's - each one stats a folder the person last saved to,
    /// which can be a network share, and there is nothing to say how long that takes.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RecentFoldersAsync(
        IDownloadsServices services, Func<Action, Task> background, int max = 10)
    {
        var recent = RecentCandidates(services);
        // Every settings folder is kept here, so that only Build decides which ones fit under max.
        var fixedFolders = SettingsFolders(services, int.MaxValue);

        // Shown as soon as the settings folders are known, so the list is there even if the
        // background pass below is slow to answer.
        var result = Build([], fixedFolders, _ => true, max);
        // The result is replaced only when the background pass finishes, and an exception from it
        // reaches the caller through the await.
        await background(() => result = Build(recent, fixedFolders, services.DirectoryExists, max));
        return result;
    }

    /// The folders the settings hand out without leaving a record: the default, and one per
    /// category. These are the same whether or not anything has been downloaded yet.
    public static IReadOnlyList<string> SettingsFolders(IDownloadsServices services, int max = 10)
    {
        // The default folder goes first, so it leads the settings folders whenever max cuts them
        // short.
        var candidates = new List<string> { services.Settings.Save.DefaultFolder };
        candidates.AddRange(services.Settings.Categories.Select(c => c.Folder));
        return Build([], candidates, _ => true, max);
    }

    private static List<string> RecentCandidates(IDownloadsServices services) =>
        services.Items.OrderByDescending(i => i.AddedAt).Take(200).Select(i => i.SaveDirectory)
                .ToList();

    private static IReadOnlyList<string> Build(IReadOnlyList<string> recent,
                                               IReadOnlyList<string> fixedFolders,
                                               Func<string, bool> exists, int max)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string folder, bool mustExist)
        {
            if (string.IsNullOrWhiteSpace(folder) || result.Count >= max)
                return;
            var key = Key(folder);
            if (key.Length == 0 || !seen.Add(key))
                return;
            // a network folder may be unreachable right now and live again in a minute or
            // two, so it is offered without checking that it exists.
            if (!mustExist || IsNetworkFolder(key) || exists(key))
                result.Add(key);
        }

        // Surrounding spaces and a trailing separator are dropped, so "D:\x\" and " D:\x" count as
        // one folder. The trimmed form is what gets listed.
        static string Key(string folder) => Path.TrimEndingDirectorySeparator(folder.Trim());

        // the settings folders' keys: the recent folders stop while those not listed yet still fit
        var fixedKeys = fixedFolders.Where(f => !string.IsNullOrWhiteSpace(f)).Select(Key)
                                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var folder in recent)
        {
            // Stop once the remaining room is only enough for the settings folders not yet listed.
            // With max 10, seven entries and three unlisted settings folders, 7 + 3 >= 10 ends the
            // loop. A recent folder that is also a settings folder marks it as seen, so it no
            // longer holds a place.
            if (result.Count + fixedKeys.Count(k => !seen.Contains(k)) >= max)
                break;
            Add(folder, mustExist: true);
        }
        // the settings' own folders need no check, and an old stored value must not be able
        // to push a current one out of the list
        foreach (var folder in fixedFolders)
            Add(folder, mustExist: false);

        return result;
    }

    // DriveInfo, not a GetDriveType interop call: the platform wrappers cover everything this
    // needs, which a native import would not keep portable.
    public static bool IsNetworkFolder(string folder)
    {
        if (folder.StartsWith(@"\\", StringComparison.Ordinal) || folder.StartsWith("//", StringComparison.Ordinal))
            return true;
        // Only a drive-letter path gets asked about its drive. Any other path is treated as local
        // and is checked for existence.
        if (folder.Length < 2 || folder[1] != ':' || !char.IsAsciiLetter(folder[0]))
            return false;
        // When the drive cannot be queried, the folder is treated as local, so its existence is
        // still checked.
        try { return new DriveInfo(folder[..1]).DriveType == DriveType.Network; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }
}
