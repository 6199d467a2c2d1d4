namespace Pelbezo.Core.Media;

/// <summary>
/// The one place that says where each component comes from and what it is: its download address and the
/// checksum list published next to it, the executable inside, and what the setup window shows about it.
/// Addresses are relative to <see cref="DefaultBase"/>; a <see cref="ComponentManager"/> may be given
/// another base (a mirror, or a test's local server).
/// </summary>
public static class ComponentCatalog
{
    /// <summary>Where the releases are published.</summary>
    public static readonly Uri DefaultBase = new("https://github.com/");

    /// <summary>The components the setup window and the Components page offer, in their display order.</summary>
    public static IReadOnlyList<ComponentKind> All { get; } = [ComponentKind.YtDlp, ComponentKind.Ffmpeg, ComponentKind.Deno];

    /// <summary>One download: the file, the checksum list that names it, the executable it holds and its install folder.</summary>
    internal sealed record Source(string FilePath, string SumsPath, string FileName, string Executable, string Folder, bool IsZip);

    public static string Name(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => "yt-dlp",
        ComponentKind.Ffmpeg => "FFmpeg",
        ComponentKind.FfProbe => "FFprobe",
        ComponentKind.Deno => "Deno",
        ComponentKind.QuickJs => "QuickJS-NG",
        _ => "aria2",
    };

    public static string Description(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => "Finds the downloadable media on YouTube and other supported sites.",
        ComponentKind.Ffmpeg or ComponentKind.FfProbe => "Merges video and audio streams and converts audio.",
        ComponentKind.Deno => "Faster JavaScript runtime for YouTube when installed.",
        ComponentKind.QuickJs => "JavaScript runtime that yt-dlp uses to solve YouTube player challenges.",
        _ => "Multi-connection downloader.",
    };

    public static string License(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => "Unlicense (Windows build: GPL-3.0-or-later)",
        ComponentKind.Ffmpeg or ComponentKind.FfProbe => "LGPL-3.0-or-later",
        ComponentKind.Deno or ComponentKind.QuickJs => "MIT",
        _ => "GPL-2.0-or-later",
    };

    public static string Website(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => "https://github.com/yt-dlp/yt-dlp",
        ComponentKind.Ffmpeg or ComponentKind.FfProbe => "https://ffmpeg.org",
        ComponentKind.Deno => "https://deno.com",
        ComponentKind.QuickJs => "https://github.com/quickjs-ng/quickjs",
        _ => "https://aria2.github.io",
    };

    /// <summary>About how many bytes the download is, for the total shown before it starts.</summary>
    public static long DownloadBytes(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => 18_000_000,
        ComponentKind.Ffmpeg or ComponentKind.FfProbe => 62_000_000,
        ComponentKind.Deno => 45_000_000,
        _ => 0,
    };

    /// <summary>The executable name of a component, also for those found next to another (FFprobe beside FFmpeg).</summary>
    internal static string Executable(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => "yt-dlp.exe",
        ComponentKind.Ffmpeg => "ffmpeg.exe",
        ComponentKind.FfProbe => "ffprobe.exe",
        ComponentKind.Deno => "deno.exe",
        ComponentKind.QuickJs => "qjs.exe",
        _ => "aria2c.exe",
    };

    /// <summary>The folder under the components folder that holds a component (FFprobe lives in FFmpeg's).</summary>
    internal static string Folder(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => "yt-dlp",
        ComponentKind.Ffmpeg or ComponentKind.FfProbe => "ffmpeg",
        ComponentKind.Deno => "deno",
        ComponentKind.QuickJs => "quickjs",
        _ => "aria2",
    };

    /// <summary>Where a component is downloaded from; null for those that are only ever bundled.</summary>
    internal static Source? SourceOf(ComponentKind k, string ytDlpChannel) => k switch
    {
        ComponentKind.YtDlp => ytDlpChannel == "stable"
            ? new("yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe", "yt-dlp/yt-dlp/releases/latest/download/SHA2-256SUMS",
                "yt-dlp.exe", "yt-dlp.exe", "yt-dlp", false)
            : new("yt-dlp/yt-dlp-nightly-builds/releases/latest/download/yt-dlp.exe", "yt-dlp/yt-dlp-nightly-builds/releases/latest/download/SHA2-256SUMS",
                "yt-dlp.exe", "yt-dlp.exe", "yt-dlp", false),
        ComponentKind.Ffmpeg => new("BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-lgpl-shared.zip",
            "BtbN/FFmpeg-Builds/releases/download/latest/checksums.sha256",
            "ffmpeg-master-latest-win64-lgpl-shared.zip", "ffmpeg.exe", "ffmpeg", true),
        ComponentKind.Deno => new("denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip",
            "denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip.sha256sum",
            "deno-x86_64-pc-windows-msvc.zip", "deno.exe", "deno", true),
        _ => null,
    };
}
