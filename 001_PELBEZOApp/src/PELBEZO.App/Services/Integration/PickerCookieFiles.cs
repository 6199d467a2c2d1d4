using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Removes picker and page cookies files that no download uses any more.
/// </summary>
internal static class PickerCookieFiles
{
    /// <summary>The tag of cookies files written for the picker.</summary>
    public const string PickerTag = "picker";

    /// <summary>The tag of cookies files written from a page.</summary>
    public const string PageTag = "page";

    /// <returns>How many files were removed.</returns>
    public static int Sweep(string cookiesDir, IEnumerable<DownloadItem> items,
        DateTime? writtenBeforeUtc = null)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(cookiesDir)) return 0;

            // Only the files the downloads reference are kept, together with
            // their *.tmp temporaries.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (item.Media?.CookiesFile is { Length: > 0 } file && Full(file) is { } full)
                {
                    keep.Add(full);
                }
            }

            foreach (string pattern in Patterns)
            {
                foreach (string file in Directory.EnumerateFiles(cookiesDir, pattern))
                {
                    string? full = Full(file);
                    if (full is null || keep.Contains(full)) continue;
                    if (keep.Contains(Full(StripTmp(file)) ?? "")) continue;
                    try
                    {
                        // A file written at or after the cutoff is left for a
                        // later sweep: its download may not be registered yet.
                        if (writtenBeforeUtc is { } cutoff && File.GetLastWriteTimeUtc(file) >= cutoff)
                        {
                            continue;
                        }
                        File.Delete(file);
                        removed++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Log.Debug($"A picker cookies file could not be deleted: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug($"The cookies folder could not be swept: {ex.Message}");
        }

        if (removed > 0) Log.Info($"Removed {removed} cookies file(s) that no download uses");
        return removed;
    }

    private static string StripTmp(string file)
        => file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;

    /// <summary>The full path for comparison, or null when it is not a valid path.</summary>
    private static string? Full(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static readonly string[] Patterns = ["cookies-picker-*.txt*", "cookies-page-*.txt*"];
}
