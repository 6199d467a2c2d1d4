using System;
using System.Collections.Generic;
using System.Linq;
using Pelbezo.Core.Integration;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Assembles a grab.links transfer — chunks of one grab pass — back into a single
/// result. Transfers are keyed by connection id and page URL, so that a
/// restarted grab supersedes the old transfer with the new one, and an abandoned transfer
/// lingers no longer than the maximum age.
///
/// The total count is capped. Chunks carry no count, so the protocol's "total count"
/// guard is enforced as a running cap. The first links kept are the top of the page,
/// exactly what must still get through; a truncated result reports Truncated = true.
/// </summary>
internal sealed class GrabLinksAssembler(
    TimeProvider? time = null, int maxLinks = GrabLinksAssembler.DefaultMaxLinks, TimeSpan? maxAge = null)
{
    public sealed record Result(IReadOnlyList<BrowserLink> Links, string? PageUrl, string? PageTitle,
        bool Truncated);

    private sealed class Group(DateTimeOffset started) {
        public readonly SortedDictionary<int, IReadOnlyList<BrowserLink>> Chunks = new();
        public readonly DateTimeOffset Started = started;
        public int Count; // links kept so far
        public bool Dropped;
        public string? PageTitle;
    }

    private int _maxLinks = maxLinks;

    /// <summary>
    /// The default total link count, above a typical page's few hundred.
    /// </summary>
    public const int DefaultMaxLinks = 100_000;

    private const int MaxGroups = 16;

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly TimeSpan _maxAge = maxAge ?? TimeSpan.FromMinutes(2);
    private readonly object _gate = new();
    private readonly Dictionary<(long ConnectionId, string PageUrl), Group> _groups = new();

    /// <returns>The assembled result when the chunk completes its pass; otherwise null.</returns>
    public Result? Add(long connectionId, GrabLinksChunk chunk) {
        ArgumentNullException.ThrowIfNull(chunk);
        var now = _time.GetUtcNow();

        lock (_gate) {
            Prune(now);

            // A null page URL is keyed as "", so URL-less chunks from one connection share one
            // transfer.
            var key = (connectionId, chunk.PageUrl ?? "");
            // Chunk 0 opens a transfer, superseding any in-flight one for this page —
            // a reloaded page restarts its grab.
            if (chunk.Chunk == 0 || !_groups.TryGetValue(key, out var group)) {
                // Eviction happens only when adding a new key. Replacing an existing transfer
                // never evicts another.
                if (_groups.Count >= MaxGroups && !_groups.ContainsKey(key))
                    _groups.Remove(_groups.MinBy(g => g.Value.Started).Key);
                _groups[key] = group = new Group(now);
            }

            // The first non-null title wins.
            group.PageTitle ??= chunk.PageTitle;

            // A repeated chunk number is ignored, so a resent chunk is never counted twice.
            if (!group.Chunks.ContainsKey(chunk.Chunk)) {
                // Example: with a cap of 100000 and 99990 kept, a 25-link chunk keeps 10 and marks
                // the result truncated.
                var remaining = Math.Max(0, _maxLinks - group.Count);
                var links = chunk.Links.Count <= remaining ? chunk.Links
                    : chunk.Links.Take(remaining).ToList();
                if (links.Count < chunk.Links.Count) group.Dropped = true;
                if (links.Count > 0) group.Chunks[chunk.Chunk] = links;
                group.Count += links.Count;
            }

            if (!chunk.Last) return null;

            // The transfer is removed before merging, so a pass completes exactly once. A later
            // chunk starts a new transfer.
            _groups.Remove(key);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var merged = new List<BrowserLink>(Math.Min(group.Count, _maxLinks));
            var cut = false;
            // SortedDictionary merges chunks in chunk-number order, whatever order they arrived
            // in.
            foreach (var links in group.Chunks.Values) {
                foreach (var link in links) {
                    // Deduplication is by exact URL, keeping the first occurrence in chunk order.
                    if (!seen.Add(link.Url)) continue; // duplicates across chunks collapse
                    if (merged.Count >= _maxLinks) {
                        cut = true;
                        break;
                    }
                    merged.Add(link);
                }
                if (cut) break;
            }
            return new Result(merged, chunk.PageUrl, group.PageTitle,
                group.Dropped || cut);
        }
    }

    /// <summary>Drops every transfer a connection had in flight — it disconnected.</summary>
    public void Forget(long connectionId) {
        // Keys are copied first because the dictionary cannot be modified while it is being
        // enumerated.
        lock (_gate)
            foreach (var key in _groups.Keys.Where(k => k.ConnectionId == connectionId).ToList())
                _groups.Remove(key);
    }

    /// <summary>Transfers currently in flight.</summary>
    public int PendingTransfers {
        get {
            lock (_gate) return _groups.Count;
        }
    }

    private void Prune(DateTimeOffset now) {
        // Age counts from when the transfer opened, not from its last chunk. A pass still arriving
        // after two minutes is dropped.
        foreach (var key in _groups.Where(g => now - g.Value.Started > _maxAge)
                     .Select(g => g.Key).ToList())
            _groups.Remove(key);
    }
}
