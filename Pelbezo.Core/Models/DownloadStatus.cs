namespace Pelbezo.Core.Models;

/// <summary>Where a download stands. Callers of several generations name the same state differently; every name is
/// declared once and synonyms share a value, so they all mean the same thing.</summary>
public enum DownloadStatus
{
    /// <summary>Added but never started.</summary>
    None = 0,
    Idle = None,
    NotStarted = None,

    /// <summary>Waiting its turn in a queue.</summary>
    Queued = 1,
    InQueue = Queued,

    /// <summary>Held back for a while (a site's wait, a retry delay).</summary>
    Waiting = 2,

    /// <summary>Being set up: probing, resolving the media, opening the file.</summary>
    Starting = 3,
    Preparing = Starting,

    Connecting = 4,
    Downloading = 5,

    /// <summary>Bytes are in; a tool (ffmpeg) merges or converts them.</summary>
    Processing = 6,
    Merging = Processing,
    IsProcessing = Processing,

    Paused = 7,
    Stopping = 8,
    Stopped = 9,

    /// <summary>Running, but no byte arrived for a while.</summary>
    Stalled = 10,

    /// <summary>Asked to stop and not yet acknowledged by the transfer.</summary>
    Signaled = 11,

    Completed = 12,
    Complete = Completed,
    Finished = Completed,

    /// <summary>Ended without all of the file (the server closed early and cannot resume).</summary>
    Incomplete = 13,

    Failed = 14,
    Error = Failed,

    /// <summary>Removed from the list; a holder of the old row sees it is gone.</summary>
    Deleted = 15,
}
