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

    /// <summary>What is shown about a component and where it lives once installed.</summary>
    private sealed record Entry(string Name, string Description, string License, string Website, long Bytes, string Executable, string Folder);

    private static readonly Entry FfmpegEntry = new("FFmpeg", "Merges video and audio streams and converts audio.", "LGPL-3.0-or-later",
        "https://ffmpeg.org", 62_000_000, "ffmpeg.exe", "ffmpeg");

    private static Entry Of(ComponentKind k) => k switch
    {
        ComponentKind.YtDlp => new("yt-dlp", "Finds the downloadable media on YouTube and other supported sites.",
            "Unlicense (Windows build: GPL-3.0-or-later)", "https://github.com/yt-dlp/yt-dlp", 18_000_000, "yt-dlp.exe", "yt-dlp"),
        ComponentKind.Ffmpeg => FfmpegEntry,
        // FFprobe comes in FFmpeg's download and lives in its folder.
        ComponentKind.FfProbe => FfmpegEntry with { Name = "FFprobe", Executable = "ffprobe.exe" },
        ComponentKind.Deno => new("Deno", "Faster JavaScript runtime for YouTube when installed.", "MIT", "https://deno.com",
            45_000_000, "deno.exe", "deno"),
        ComponentKind.QuickJs => new("QuickJS-NG", "JavaScript runtime that yt-dlp uses to solve YouTube player challenges.", "MIT",
            "https://github.com/quickjs-ng/quickjs", 0, "qjs.exe", "quickjs"),
        _ => new("aria2", "Multi-connection downloader.", "GPL-2.0-or-later", "https://aria2.github.io", 0, "aria2c.exe", "aria2"),
    };

    public static string Name(ComponentKind k) => Of(k).Name;

    public static string Description(ComponentKind k) => Of(k).Description;

    public static string License(ComponentKind k) => Of(k).License;

    public static string Website(ComponentKind k) => Of(k).Website;

    /// <summary>About how many bytes the download is, for the total shown before it starts (0 when it is never downloaded).</summary>
    public static long DownloadBytes(ComponentKind k) => Of(k).Bytes;

    internal static string Executable(ComponentKind k) => Of(k).Executable;

    /// <summary>The folder under the components folder that holds a component.</summary>
    internal static string Folder(ComponentKind k) => Of(k).Folder;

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
