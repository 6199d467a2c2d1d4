using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Settings.Samples;

/// <summary>
/// The Components page's backend held in memory, as an install with yt-dlp (nightly) but no FFmpeg yet: installs
/// and updates report their progress and change the statuses; nothing is downloaded.
/// </summary>
public sealed class SampleComponentsBackend : IComponentsBackend
{
    private const string ComponentsFolder = @"C:\Users\Sam\AppData\Local\PELBEZO\components";

    private readonly Dictionary<ComponentKind, ComponentStatus> _status = new()
    {
        [ComponentKind.YtDlp] = new() { Kind = ComponentKind.YtDlp, Installed = true, Version = "2026.09.27", Path = ComponentsFolder + @"\yt-dlp\yt-dlp.exe" },
    };

    /// <summary>The yt-dlp an update replaced, for a rollback.</summary>
    private string? _previousYtDlp = "2026.08.14";

    /// <summary>When set, every install and update waits for it: the page's busy state.</summary>
    public TaskCompletionSource? Gate { get; set; }

    /// <summary>The version the next yt-dlp update finds; null is none newer.</summary>
    public string? NewerYtDlp { get; set; } = "2026.10.10";

    public string? InstalledYtDlpChannel => _status.ContainsKey(ComponentKind.YtDlp) ? "nightly" : null;

    public event Action<ComponentStatus>? StatusChanged;

    public ComponentStatus GetStatus(ComponentKind kind) =>
        _status.TryGetValue(kind, out var s) ? new() { Kind = kind, Installed = true, Version = s.Version, Path = s.Path } : new() { Kind = kind };

    public async Task<string?> UpdateYtDlpAsync(IProgress<ComponentProgress> progress, CancellationToken ct)
    {
        await DownloadAsync(ComponentKind.YtDlp, progress, ct);
        if (NewerYtDlp is not { } version || GetStatus(ComponentKind.YtDlp).Version == version) return null;
        _previousYtDlp = GetStatus(ComponentKind.YtDlp).Version;
        SetInstalled(ComponentKind.YtDlp, version);
        return version;
    }

    /// <summary>Swaps the installed yt-dlp with the one the last update replaced.</summary>
    public async Task<bool> RollbackYtDlpAsync(CancellationToken ct)
    {
        if (Gate is not null) await Gate.Task.WaitAsync(ct);
        if (_previousYtDlp is not { } previous) return false;
        _previousYtDlp = GetStatus(ComponentKind.YtDlp).Version;
        SetInstalled(ComponentKind.YtDlp, previous);
        return true;
    }

    public async Task InstallAsync(ComponentKind kind, IProgress<ComponentProgress> progress, CancellationToken ct)
    {
        await DownloadAsync(kind, progress, ct);
        SetInstalled(kind, null);
    }

    /// <summary>The progress of a download of the catalog's size, after the gate if one is set.</summary>
    private async Task DownloadAsync(ComponentKind kind, IProgress<ComponentProgress> progress, CancellationToken ct)
    {
        var total = ComponentCatalog.DownloadBytes(kind);
        progress.Report(new ComponentProgress { Stage = "download", Received = 0, Total = total });
        if (Gate is not null) await Gate.Task.WaitAsync(ct);
        progress.Report(new ComponentProgress { Stage = "download", Received = total, Total = total });
        progress.Report(new ComponentProgress { Stage = "verify", Received = total, Total = total });
    }

    private void SetInstalled(ComponentKind kind, string? version)
    {
        var folder = Path.Combine(ComponentsFolder, kind.ToString().ToLowerInvariant());
        _status[kind] = new ComponentStatus
        {
            Kind = kind, Installed = true, Version = version,
            Path = Path.Combine(folder, ComponentCatalog.Name(kind).ToLowerInvariant() + ".exe"),
        };
        StatusChanged?.Invoke(GetStatus(kind));
    }
}
