namespace Pelbezo.Core.Storage;

/// <summary>
/// Where PELBEZO keeps its files. The per-user data root is <c>%LOCALAPPDATA%\PELBEZO</c>; a second constructor takes
/// any folder, so tests and isolated instances never touch the real one. Folders are created when first asked for.
/// </summary>
public sealed class AppPaths
{
    /// <summary>The per-user data root.</summary>
    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PELBEZO"))
    {
    }

    /// <summary>A data root of the caller's choosing.</summary>
    public AppPaths(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        DataDir = Path.GetFullPath(dataDirectory);
    }

    /// <summary>The install folder: PELBEZO.exe, the native host, the unpacked extension and bundled tools.</summary>
    public static string AppDir => AppContext.BaseDirectory;

    /// <summary>Tools shipped with the installer (yt-dlp, ffmpeg), used before any downloaded component.</summary>
    public static string BundledToolsDir => Path.Combine(AppDir, "tools");

    public string DataDir { get; }

    public string SettingsFile => Path.Combine(DataDir, "settings.json");

    /// <summary>The download list (rows with their segments and media state).</summary>
    public string DownloadsFile => Path.Combine(DataDir, "downloads.json");

    public string LogsDir => Ensure(Path.Combine(DataDir, "logs"));

    public string CookiesDir => Ensure(Path.Combine(DataDir, "cookies"));

    public string ThumbnailCacheDir => Ensure(Path.Combine(DataDir, "thumbnails"));

    /// <summary>Components downloaded on demand (yt-dlp, ffmpeg, Deno).</summary>
    public string ComponentsDir => Ensure(Path.Combine(DataDir, "components"));

    /// <summary>Creates the folder when it can; a failure is left to whoever writes there, which reports it.</summary>
    private static string Ensure(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return directory;
    }
}
