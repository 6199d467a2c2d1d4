using System.Text.Json.Serialization;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;

namespace Pelbezo.Core.Models;

/// <summary>
/// One row of the download list. The download manager owns and mutates it (off the UI thread) and persists it; the
/// UI reads it on each change event. Live figures (speed, ETA, live bytes) are not stored.
/// </summary>
public sealed class DownloadItem
{
    /// <summary>The suffix of the file a download writes into until it completes.</summary>
    public const string PartSuffix = ".blbolpart";

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Url { get; set; } = "";

    public DownloadKind Kind { get; set; }

    public string FileName { get; set; } = "";

    /// <summary>The category key (see <see cref="Models.Category.Key"/>).</summary>
    public string? Category { get; set; }

    public string SaveDirectory { get; set; } = "";

    [JsonIgnore]
    public string FullPath => Path.Combine(SaveDirectory, FileName);

    /// <summary>Where the bytes go until the download completes and the file is renamed to <see cref="FullPath"/>.</summary>
    [JsonIgnore]
    public string PartPath => FullPath + PartSuffix;

    public string? Description { get; set; }

    public string? QueueId { get; set; }

    public int QueueOrder { get; set; }

    public string? Referrer { get; set; }

    /// <summary>The raw Cookie header the browser sent with the link.</summary>
    public string? Cookies { get; set; }

    public string? UserAgent { get; set; }

    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>"algo:hex" to verify once complete.</summary>
    public string? ExpectedChecksum { get; set; }

    public bool OverwriteExisting { get; set; }

    /// <summary>-1 while the size is unknown.</summary>
    public long TotalBytes { get; set; } = -1;

    /// <summary>Bytes safely on disk as of the last save.</summary>
    public long DownloadedBytes { get; set; }

    /// <summary>Bytes received so far in the running transfer, including segments not yet saved.</summary>
    [JsonIgnore]
    public long LiveDownloaded { get; set; }

    /// <summary>The best current count: the live one while a transfer runs, otherwise the saved one.</summary>
    [JsonIgnore]
    public long CurrentDownloaded => Math.Max(DownloadedBytes, LiveDownloaded);

    /// <summary>0..1; a completed download is 1 even when its size was never known.</summary>
    [JsonIgnore]
    public double Progress => Status == DownloadStatus.Completed ? 1
        : TotalBytes > 0 ? Math.Clamp((double)CurrentDownloaded / TotalBytes, 0, 1) : 0;

    /// <summary>Below 0 while the merge or conversion cannot tell its progress; 0..1 otherwise.</summary>
    [JsonIgnore]
    public double ProcessingProgress { get; set; } = -1;

    /// <summary>Bytes per second.</summary>
    [JsonIgnore]
    public double Speed { get; set; }

    /// <summary>-1 while unknown.</summary>
    [JsonIgnore]
    public double EtaSeconds { get; set; } = -1;

    /// <summary>0 uses the settings' default.</summary>
    public int Connections { get; set; }

    [JsonIgnore]
    public int ActiveConnections { get; set; }

    /// <summary>Bytes per second; 0 = no limit of its own.</summary>
    public long SpeedLimit { get; set; }

    public DownloadStatus Status { get; set; }

    /// <summary>The engine's own words about the current state ("retrying…", "site wait"); the UI parses them.</summary>
    public string? StatusDetail { get; set; }

    public DownloadErrorKind? ErrorKind { get; set; }

    /// <summary>May contain "HTTP nnn", which the UI reads back.</summary>
    public string? ErrorMessage { get; set; }

    public string? ErrorDetail { get; set; }

    public MediaErrorReason? ErrorReason { get; set; }

    /// <summary>UTC.</summary>
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;

    /// <summary>UTC.</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>UTC.</summary>
    public DateTime? LastTryAt { get; set; }

    [JsonIgnore]
    public bool CanStart => Status is DownloadStatus.None or DownloadStatus.Queued or DownloadStatus.Paused
        or DownloadStatus.Stopped or DownloadStatus.Failed or DownloadStatus.Incomplete;

    /// <summary>A transfer is under way (or being set up, held for a retry, or winding down).</summary>
    [JsonIgnore]
    public bool IsActive => Status is DownloadStatus.Starting or DownloadStatus.Connecting or DownloadStatus.Downloading
        or DownloadStatus.Processing or DownloadStatus.Waiting or DownloadStatus.Stalled
        or DownloadStatus.Stopping or DownloadStatus.Signaled;

    /// <summary>Set when <see cref="Kind"/> is Media.</summary>
    public MediaRequest? Media { get; set; }

    /// <summary>Never null: the progress view reads it directly.</summary>
    public TransferState Transfer { get; set; } = new();
}
