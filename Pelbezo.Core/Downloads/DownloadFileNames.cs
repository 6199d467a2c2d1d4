using Pelbezo.Core.Util;

namespace Pelbezo.Core.Downloads;

/// <summary>File names of downloads: the one an address suggests, whether a typed one is usable on Windows, and the
/// extension a server's content type implies when the name has none.</summary>
public static class DownloadFileNames
{
    private static readonly Dictionary<string, string> ExtensionsByType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["application/zip"] = "zip", ["application/x-zip-compressed"] = "zip", ["application/x-7z-compressed"] = "7z",
        ["application/vnd.rar"] = "rar", ["application/x-rar-compressed"] = "rar", ["application/gzip"] = "gz",
        ["application/x-gzip"] = "gz", ["application/x-tar"] = "tar", ["application/x-xz"] = "xz",
        ["application/pdf"] = "pdf", ["application/json"] = "json", ["application/xml"] = "xml", ["text/xml"] = "xml",
        ["text/plain"] = "txt", ["text/csv"] = "csv", ["text/html"] = "html", ["application/xhtml+xml"] = "html",
        ["application/x-msdownload"] = "exe", ["application/vnd.microsoft.portable-executable"] = "exe",
        ["application/x-msi"] = "msi", ["application/vnd.android.package-archive"] = "apk",
        ["application/x-iso9660-image"] = "iso", ["image/jpeg"] = "jpg", ["image/png"] = "png", ["image/gif"] = "gif",
        ["image/webp"] = "webp", ["image/svg+xml"] = "svg", ["audio/mpeg"] = "mp3", ["audio/mp4"] = "m4a",
        ["audio/ogg"] = "ogg", ["audio/flac"] = "flac", ["audio/wav"] = "wav", ["audio/x-wav"] = "wav",
        ["video/mp4"] = "mp4", ["video/webm"] = "webm", ["video/x-matroska"] = "mkv", ["video/quicktime"] = "mov",
        ["video/x-msvideo"] = "avi", ["video/mpeg"] = "mpg",
    };

    /// <summary>The name the address's last path part gives, unescaped and made safe; null when it names no file.</summary>
    public static string? FromUrl(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri)
            return null;
        string path = uri.AbsolutePath;
        string last = path[(path.LastIndexOf('/') + 1)..];
        if (last.Length == 0)
            return null;
        string name = FileNameHelper.Sanitize(Uri.UnescapeDataString(last), 200, "");
        return name.Length == 0 ? null : name;
    }

    /// <summary>Whether Windows takes <paramref name="name"/> as a file name: no folder parts, no reserved device
    /// name, no trailing dot or space.</summary>
    public static bool IsValidFileName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 255 && FileNameHelper.Sanitize(name, 255, "") == name;

    /// <summary>The extension in lower case without its dot; empty when the name has none.</summary>
    public static string GetExtension(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return "";
        int dot = fileName.LastIndexOf('.');
        if (dot <= 0 || dot == fileName.Length - 1)
            return "";
        string ext = fileName[(dot + 1)..];
        // "Report 2.0" has a version, not an extension.
        return ext.Length <= 16 && ext.Any(char.IsLetter) && ext.All(char.IsAsciiLetterOrDigit) ? ext.ToLowerInvariant() : "";
    }

    /// <summary>Adds the extension the content type implies to a name that has none; other names are kept.</summary>
    public static string EnsureExtension(string name, string? contentType)
    {
        if (string.IsNullOrEmpty(name) || GetExtension(name).Length > 0 || string.IsNullOrWhiteSpace(contentType))
            return name;
        string type = contentType.Split(';')[0].Trim();
        return ExtensionsByType.TryGetValue(type, out string? ext) ? name + "." + ext : name;
    }

    /// <summary>The name itself when <paramref name="taken"/> says it is free, else "name (2).ext", "name (3).ext"…,
    /// the first free one.</summary>
    internal static string FreeName(string fileName, Func<string, bool> taken)
    {
        if (!taken(fileName))
            return fileName;
        string ext = GetExtension(fileName);
        string stem = ext.Length > 0 ? fileName[..^(ext.Length + 1)] : fileName;
        string suffix = ext.Length > 0 ? fileName[^(ext.Length + 1)..] : "";
        for (int n = 2; ; n++)
        {
            string candidate = $"{stem} ({n}){suffix}";
            if (!taken(candidate))
                return candidate;
        }
    }
}
