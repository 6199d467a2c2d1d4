using System.Text.Json.Serialization;

namespace Pelbezo.Core.Models;

/// <summary>
/// The segment bookkeeping of one transfer, saved with the row so a download resumes where it stopped. The engine
/// updates segments from its workers while the UI reads them, so readers take <see cref="Snapshot"/>.
/// </summary>
public sealed class TransferState
{
    private readonly object _sync = new();
    private List<SegmentState> _segments = [];
    private SegmentSnapshot[] _live = [];

    public long TotalBytes { get; set; }

    public bool ResumeSupported { get; set; }

    /// <summary>The address after redirects, so a resume asks the same server.</summary>
    public string? FinalUrl { get; set; }

    /// <summary>The persisted segments. Only the transfer that owns them mutates them; others read
    /// <see cref="Snapshot"/>.</summary>
    public List<SegmentState> Segments
    {
        get { lock (_sync) return _segments; }
        set { lock (_sync) _segments = value ?? []; }
    }

    /// <summary>The running transfer's live view, replaced whole on each tick; empty when nothing runs.</summary>
    [JsonIgnore]
    public SegmentSnapshot[] LiveSegments
    {
        get => Volatile.Read(ref _live);
        set => Volatile.Write(ref _live, value ?? []);
    }

    /// <summary>A consistent copy of the segments for readers on other threads.</summary>
    public SegmentState[] Snapshot()
    {
        lock (_sync)
            return _segments.Select(s => new SegmentState { Start = s.Start, End = s.End, Downloaded = s.Downloaded }).ToArray();
    }
}

/// <summary>One byte range of a transfer. End is inclusive; below 0 means open-ended (size unknown).</summary>
public sealed class SegmentState
{
    public long Start { get; set; }

    public long End { get; set; }

    public long Downloaded { get; set; }
}

/// <summary>A segment as the UI draws it at one moment.</summary>
public readonly record struct SegmentSnapshot(long Start, long End, long Downloaded, bool Active, double Speed);
