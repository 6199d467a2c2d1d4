namespace Pelbezo.Core.Models;

/// <summary>A download category: files whose extension is listed go to its folder. The UI shows built-ins by the
/// localized "S.Category."+Key and user categories by <see cref="Name"/>.</summary>
public sealed class Category
{
    /// <summary>The catch-all category; it lists no extensions and saves to the downloads root.</summary>
    public const string GeneralKey = "General";

    public string Key { get; set; } = "";

    public string? Name { get; set; }

    public string Folder { get; set; } = "";

    public List<string> Extensions { get; set; } = [];

    public bool BuiltIn { get; set; }

    /// <summary>The built-in categories with their usual extensions, each in a folder of its own name under
    /// <paramref name="downloadsRoot"/> (General saves to the root itself).</summary>
    public static List<Category> CreateDefaults(string downloadsRoot) =>
    [
        Make(GeneralKey, downloadsRoot, []),
        Make("Compressed", Path.Combine(downloadsRoot, "Compressed"),
            ["zip", "rar", "7z", "gz", "tar", "tgz", "bz2", "xz", "zst", "iso", "cab", "arj", "lzh", "ace", "z"]),
        Make("Documents", Path.Combine(downloadsRoot, "Documents"),
            ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf", "txt", "csv", "epub", "md"]),
        Make("Music", Path.Combine(downloadsRoot, "Music"),
            ["mp3", "m4a", "aac", "flac", "wav", "ogg", "opus", "wma", "aif", "aiff", "mka", "ra"]),
        Make("Programs", Path.Combine(downloadsRoot, "Programs"),
            ["exe", "msi", "msix", "msixbundle", "appx", "bat", "cmd", "apk", "dmg", "pkg", "deb", "rpm", "jar"]),
        Make("Video", Path.Combine(downloadsRoot, "Video"),
            ["mp4", "mkv", "webm", "avi", "mov", "wmv", "flv", "m4v", "mpg", "mpeg", "3gp", "ts", "ogv", "asf", "rm", "rmvb"]),
    ];

    private static Category Make(string key, string folder, List<string> extensions) =>
        new() { Key = key, Folder = folder, Extensions = extensions, BuiltIn = true };
}
