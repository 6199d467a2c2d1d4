namespace Pelbezo.Core.Media;

/// <summary>The outside programs media downloads use. Synonyms from older callers share a value.</summary>
public enum ComponentKind
{
    YtDlp,
    Ffmpeg,
    FfMpeg = Ffmpeg,
    FfProbe,
    Deno,
    DenoRuntime = Deno,
    QuickJs,
}

/// <summary>Whether a component is on disk, where, and which version (null when it could not be read).</summary>
public sealed class ComponentStatus
{
    public ComponentKind Kind { get; set; }
    public bool Installed { get; set; }
    public string? Path { get; set; }
    public string? Version { get; set; }
}

/// <summary>
/// One progress report of an install: Stage is "download", then "extract", then "verify"; Received and
/// Total count the download's bytes (Total ≤ 0 when the server did not say).
/// </summary>
public sealed class ComponentProgress
{
    public string Stage { get; set; } = "download";
    public long Received { get; set; }
    public long Total { get; set; }
}

/// <summary>Installs and finds the media components; what the picker, the setup window and the Components page use.</summary>
public interface IComponentManager
{
    ComponentStatus GetStatus(ComponentKind kind);

    /// <summary>The executable to run, or null when the component is not installed.</summary>
    string? GetPath(ComponentKind kind);

    /// <summary>Downloads, verifies and unpacks the component unless it is already there; throws DownloadException on failure.</summary>
    Task EnsureAsync(ComponentKind kind, IProgress<ComponentProgress>? progress, CancellationToken ct);

    /// <summary>Installs the newest yt-dlp of the chosen channel; the installed version, or null when the one on disk is current.</summary>
    Task<string?> UpdateYtDlpAsync(IProgress<ComponentProgress>? progress, CancellationToken ct);

    event Action<ComponentStatus>? StatusChanged;
}
