using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Media.Design;

/// <summary>
/// The media components for the snapshots, held in memory: which are installed and at what version, and an
/// install that runs the sample's script, or without one starts and waits. Nothing is downloaded and no file is
/// written.
/// </summary>
public sealed class ScriptedComponentManager : IComponentManager
{
    /// <summary>Where a sample install says it put the programs.</summary>
    private const string ToolsFolder = @"C:\Users\Dana\AppData\Local\PELBEZO\components";

    private readonly Dictionary<ComponentKind, ComponentStatus> _status = [];
    private readonly object _gate = new();

    /// <summary>
    /// Replaces the install: gets the component, its progress sink and the token, and gives back the installed path
    /// (the script marks the component installed itself, or fails).
    /// </summary>
    public Func<ComponentKind, IProgress<ComponentProgress>?, CancellationToken, Task<string>>? Install { get; set; }

    public event Action<ComponentStatus>? StatusChanged;

    /// <summary>Marks the component installed at <paramref name="version"/>, for chaining while a sample is set up.</summary>
    public ScriptedComponentManager WithInstalled(ComponentKind kind, string? version)
    {
        MarkInstalled(kind, version);
        return this;
    }

    public void MarkInstalled(ComponentKind kind, string? version)
    {
        var status = new ComponentStatus
        {
            Kind = kind,
            Installed = true,
            Version = version,
            Path = Path.Combine(ToolsFolder, kind.ToString().ToLowerInvariant(), ComponentCatalog.Name(kind).ToLowerInvariant() + ".exe"),
        };
        lock (_gate) _status[kind] = status;
        StatusChanged?.Invoke(Copy(status));
    }

    public ComponentStatus GetStatus(ComponentKind kind)
    {
        lock (_gate)
            return _status.TryGetValue(kind, out var status) ? Copy(status) : new ComponentStatus { Kind = kind };
    }

    public string? GetPath(ComponentKind kind) => GetStatus(kind) is { Installed: true, Path: { } path } ? path : null;

    public async Task EnsureAsync(ComponentKind kind, IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        if (GetPath(kind) is not null) return;
        if (Install is { } install)
        {
            await install(kind, progress, ct);
            return;
        }

        // Unscripted, the download starts and gets no answer, as one waiting on a slow server: the rows stay where
        // the sample put them until the window closes and cancels it.
        progress?.Report(new ComponentProgress { Stage = "download", Received = 0, Total = ComponentCatalog.DownloadBytes(kind) });
        await Task.Delay(Timeout.Infinite, ct);
    }

    /// <summary>Nothing newer exists in memory: an installed yt-dlp is current, a missing one is installed as any other.</summary>
    public async Task<string?> UpdateYtDlpAsync(IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        if (GetPath(ComponentKind.YtDlp) is not null) return null;
        await EnsureAsync(ComponentKind.YtDlp, progress, ct);
        return GetStatus(ComponentKind.YtDlp).Version;
    }

    private static ComponentStatus Copy(ComponentStatus s) =>
        new() { Kind = s.Kind, Installed = s.Installed, Path = s.Path, Version = s.Version };
}
