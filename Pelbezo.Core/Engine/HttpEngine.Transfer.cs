using System.Buffers;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32.SafeHandles;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Engine;

/// <summary>
/// The transfer itself. A server that takes byte ranges gets the file split into segments, one connection each; a
/// connection that finishes its segment takes half of the largest one left, so all of them stay busy to the end. Each
/// segment's progress lives in <see cref="TransferState.Segments"/>, which the download list saves, so a paused or
/// crashed download resumes where it stopped. A server without ranges gets one connection from the start.
/// </summary>
public sealed partial class HttpEngine
{
    /// <summary>Also the most a connection writes at once, which splitting relies on (see <see cref="TakeSegment"/>).</summary>
    private const int BufferSize = 64 * 1024;

    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>Names a web page may legitimately be saved under; any other name answered with HTML is an expired
    /// link or a login page.</summary>
    private static readonly HashSet<string> PageExtensions = ["", "htm", "html", "xhtml", "shtml", "php", "asp", "aspx", "jsp", "mht", "mhtml"];

    public Task DownloadAsync(DownloadItem item, Action<DownloadItem>? changed, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        return RunAsync(item, _settings.Current.Save.Preallocate, changed, ct);
    }

    public async Task DownloadAsync(Uri url, string targetFile, int connections, bool preallocate, IProgress<long>? progress, CancellationToken ct)
    {
        string full = Path.GetFullPath(targetFile);
        var item = new DownloadItem
        {
            Url = url.AbsoluteUri,
            FileName = Path.GetFileName(full),
            SaveDirectory = Path.GetDirectoryName(full)!,
            Connections = Math.Max(1, connections),
            OverwriteExisting = true,
        };
        await RunAsync(item, preallocate, progress is null ? null : i => progress.Report(i.DownloadedBytes), ct).ConfigureAwait(false);
    }

    /// <summary>One download's running state, shared by its connections under <see cref="Gate"/>.</summary>
    private sealed class Run(DownloadItem item, Uri url, RequestInfo info, SafeFileHandle file, Action<DownloadItem>? changed)
    {
        public DownloadItem Item { get; } = item;
        public TransferState Transfer => Item.Transfer;
        public object Gate { get; } = new();
        public Uri Url { get; } = url;
        public RequestInfo Info { get; } = info;
        public SafeFileHandle File { get; } = file;
        public Action<DownloadItem>? Changed { get; } = changed;
        public SpeedLimiter Limiter { get; } = new(() => item.SpeedLimit);

        /// <summary>Segments a connection is on, with the bytes they got since the last tick.</summary>
        public Dictionary<SegmentState, long> Active { get; } = new(ReferenceEqualityComparer.Instance);
        public Dictionary<SegmentState, double> Speeds { get; } = new(ReferenceEqualityComparer.Instance);
        public List<Task> Workers { get; } = [];
        public int Running { get; set; }
        public long Received { get; set; }
        public bool Receiving { get; set; }
        public DownloadException? Failure { get; set; }
        public CancellationTokenSource? Stop { get; set; }
    }

    private async Task RunAsync(DownloadItem item, bool preallocate, Action<DownloadItem>? changed, CancellationToken ct)
    {
        Uri url = HttpAddress(item.Url);
        var info = new RequestInfo(item.UserAgent, item.Referrer, item.Cookies, item.Headers, url);
        item.Status = DownloadStatus.Connecting;
        item.StatusDetail = "Connecting…";
        changed?.Invoke(item);

        ProbeResult probe = await WithRetriesAsync(item, changed, () => ProbeCoreAsync(url, info, ct), ct).ConfigureAwait(false);
        if (probe.IsHtml && !PageExtensions.Contains(DownloadFileNames.GetExtension(item.FileName)))
            throw new DownloadException(DownloadErrorKind.WebPage, $"{probe.FinalUrl!.Host} answered with a web page instead of the file.");

        string part = item.PartPath;
        SafeFileHandle handle;
        try
        {
            Directory.CreateDirectory(item.SaveDirectory);
            bool resume = PlanSegments(item, probe, File.Exists(part));
            handle = File.OpenHandle(part, resume ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous);
            if (!resume && preallocate && item.Transfer.TotalBytes > 0)
                RandomAccess.SetLength(handle, item.Transfer.TotalBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DiskError(ex);
        }

        using (handle)
        {
            await TransferAsync(new Run(item, probe.FinalUrl!, info, handle, changed), ct).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(item.ExpectedChecksum))
        {
            item.StatusDetail = "Verifying checksum…";
            changed?.Invoke(item);
            if (!await Checksum.VerifyAsync(part, item.ExpectedChecksum, null, ct).ConfigureAwait(false))
                throw new DownloadException(DownloadErrorKind.ChecksumMismatch, $"The file does not match its checksum {item.ExpectedChecksum}.");
        }
        Finish(item, part);
    }

    /// <summary>
    /// Keeps the saved segments when they still fit the file on the server, or lays out new ones. A resumable file
    /// whose size changed on the server is refused rather than patched together from two versions.
    /// </summary>
    /// <returns>Whether the part file is resumed.</returns>
    private bool PlanSegments(DownloadItem item, ProbeResult probe, bool partExists)
    {
        TransferState transfer = item.Transfer;
        transfer.FinalUrl = probe.FinalUrl?.AbsoluteUri;
        bool started = transfer.Segments.Any(s => s.Downloaded > 0);
        if (partExists && started && transfer.ResumeSupported && probe.AcceptRanges)
        {
            if (probe.TotalBytes != transfer.TotalBytes)
                throw new DownloadException(DownloadErrorKind.ResumeMismatch,
                    $"The file on {probe.FinalUrl?.Host} changed since the download started ({transfer.TotalBytes} bytes then, {probe.TotalBytes} now).");
            item.TotalBytes = transfer.TotalBytes;
            return true;
        }

        transfer.TotalBytes = probe.TotalBytes;
        transfer.ResumeSupported = probe.AcceptRanges && probe.TotalBytes > 0;
        transfer.Segments = transfer.ResumeSupported ? Split(probe.TotalBytes, Desired(item), Connection.MinSegmentSize)
            : probe.TotalBytes == 0 ? []
            : [new SegmentState { Start = 0, End = probe.TotalBytes > 0 ? probe.TotalBytes - 1 : -1, Downloaded = 0 }];
        item.TotalBytes = probe.TotalBytes;
        item.DownloadedBytes = 0;
        return false;
    }

    /// <summary>Splits <paramref name="total"/> bytes into equal segments, one per connection, none smaller than
    /// <paramref name="minSegmentSize"/> (the last takes the remainder).</summary>
    internal static List<SegmentState> Split(long total, int connections, long minSegmentSize)
    {
        int count = (int)Math.Clamp(total / Math.Max(minSegmentSize, BufferSize), 1, Math.Max(connections, 1));
        long size = total / count;
        var segments = new List<SegmentState>(count);
        for (int i = 0; i < count; i++)
            segments.Add(new SegmentState { Start = i * size, End = i == count - 1 ? total - 1 : (i + 1) * size - 1, Downloaded = 0 });
        return segments;
    }

    private int Desired(DownloadItem item) =>
        item.Transfer.ResumeSupported || item.Transfer.Segments.Count == 0
            ? Math.Clamp(item.Connections > 0 ? item.Connections : Connection.DefaultConnections, 1, SettingsService.MaxConnections)
            : 1;

    /// <summary>Bytes the segment still lacks; long.MaxValue while an open-ended one has not reached the end.</summary>
    private static long Remaining(SegmentState s) => s.End < 0 ? long.MaxValue : s.End - s.Start + 1 - s.Downloaded;

    /// <summary>
    /// Runs the connections and, twice a second, reports the live figures and adds connections when the allowed
    /// number went up. The first connection that fails for good stops the others.
    /// </summary>
    private async Task TransferAsync(Run run, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        run.Stop = stop;
        long lastTick = Stopwatch.GetTimestamp();
        var samples = new Queue<(long Time, long Bytes)>([(lastTick, 0)]);
        while (true)
        {
            Task[] pending;
            lock (run.Gate)
            {
                while (!stop.IsCancellationRequested && run.Running < Desired(run.Item) && HasWork(run))
                {
                    run.Running++;
                    run.Workers.Add(Task.Run(() => WorkerAsync(run, stop.Token), CancellationToken.None));
                }
                pending = run.Workers.Where(t => !t.IsCompleted).ToArray();
            }
            if (pending.Length == 0)
                break;
            await Task.WhenAny(Task.WhenAll(pending), Task.Delay(TickInterval, CancellationToken.None)).ConfigureAwait(false);
            lastTick = Report(run, samples, lastTick);
        }

        run.Item.Speed = 0;
        run.Item.EtaSeconds = -1;
        run.Item.ActiveConnections = 0;
        run.Transfer.LiveSegments = [];
        lock (run.Gate)
            run.Item.DownloadedBytes = run.Item.LiveDownloaded = run.Transfer.Segments.Sum(s => s.Downloaded);
        if (run.Failure is not null)
            throw run.Failure;
        ct.ThrowIfCancellationRequested();
        lock (run.Gate)
        {
            if (run.Transfer.Segments.Any(s => Remaining(s) != 0))
                throw new DownloadException(DownloadErrorKind.Network, "The download stopped before the file was complete.");
        }
    }

    private bool HasWork(Run run) =>
        run.Transfer.Segments.Any(s => Remaining(s) != 0 && !run.Active.ContainsKey(s)) || Splittable(run) is not null;

    /// <summary>The running segment worth halving: the one with most left, when both halves stay above the minimum.</summary>
    private SegmentState? Splittable(Run run)
    {
        if (!run.Transfer.ResumeSupported)
            return null;
        long min = Math.Max(Connection.MinSegmentSize, BufferSize);
        SegmentState? largest = run.Active.Keys.Where(s => s.End >= 0).MaxBy(Remaining);
        return largest is not null && Remaining(largest) >= 2 * min ? largest : null;
    }

    /// <summary>
    /// The next piece for a connection: a segment nobody is on, else the second half of the largest running one. The
    /// connection on that one writes at most <see cref="BufferSize"/> beyond where it stood, which is below half of
    /// what it had left, so it never writes into the half taken away.
    /// </summary>
    private SegmentState? TakeSegment(Run run)
    {
        List<SegmentState> segments = run.Transfer.Segments;
        SegmentState? free = segments.FirstOrDefault(s => Remaining(s) != 0 && !run.Active.ContainsKey(s));
        if (free is not null || Splittable(run) is not { } largest)
            return free;
        long position = largest.Start + largest.Downloaded;
        long half = Remaining(largest) / 2;
        var piece = new SegmentState { Start = position + half, End = largest.End, Downloaded = 0 };
        largest.End = position + half - 1;
        // A new list rather than an insert: the list saver and the progress view may be reading the old one.
        var next = new List<SegmentState>(segments);
        next.Insert(next.IndexOf(largest) + 1, piece);
        run.Transfer.Segments = next;
        return piece;
    }

    private async Task WorkerAsync(Run run, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                SegmentState? segment;
                lock (run.Gate)
                {
                    // Fewer connections allowed now: this one leaves once its segment is done.
                    segment = run.Running > Desired(run.Item) ? null : TakeSegment(run);
                    if (segment is null)
                        return;
                    run.Active[segment] = 0;
                }
                try
                {
                    await FetchWithRetriesAsync(run, segment, ct).ConfigureAwait(false);
                }
                finally
                {
                    lock (run.Gate)
                    {
                        run.Active.Remove(segment);
                        run.Speeds.Remove(segment);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            lock (run.Gate)
                run.Failure ??= Classify(ex);
            run.Stop?.Cancel();
        }
        finally
        {
            lock (run.Gate)
                run.Running--;
        }
    }

    /// <summary>Fetches one segment, trying again after a passing failure. Bytes gained reset the count, so a
    /// server that drops connections now and then still gets the file through.</summary>
    private async Task FetchWithRetriesAsync(Run run, SegmentState segment, CancellationToken ct)
    {
        int failures = 0;
        while (true)
        {
            long before;
            lock (run.Gate)
            {
                if (Remaining(segment) == 0)
                    return;
                before = segment.Downloaded;
            }
            try
            {
                await FetchAsync(run, segment, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                DownloadException error = Classify(ex);
                int max = Math.Clamp(Connection.RetryCount, 0, 1000);
                failures = segment.Downloaded > before ? 1 : failures + 1;
                if (!IsTransient(error) || failures > max)
                    throw error;
                Log.Info($"Connection failed ({error.Message}); retry {failures}/{max}");
                await RetryDelayAsync(run.Item, run.Changed, failures, max, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task FetchAsync(Run run, SegmentState segment, CancellationToken ct)
    {
        long from, to;
        bool ranged = run.Transfer.ResumeSupported;
        lock (run.Gate)
        {
            // Without ranges a broken connection can only start over.
            if (!ranged)
                segment.Downloaded = 0;
            from = segment.Start + segment.Downloaded;
            to = segment.End;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        (HttpResponseMessage response, _) = await SendAsync(HttpMethod.Get, run.Url, run.Info, ranged ? (from, to) : null, timeout.Token)
            .ConfigureAwait(false);
        using (response)
        {
            EnsureSuccess(response, run.Url);
            if (ranged && (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != from))
                throw new DownloadException(DownloadErrorKind.ResumeMismatch, $"{run.Url.Host} no longer sends the part asked for.");

            Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            await using (stream.ConfigureAwait(false))
            {
                byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
                try
                {
                    await CopyAsync(run, segment, stream, buffer, timeout, ct).ConfigureAwait(false);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }
        }
    }

    private async Task CopyAsync(Run run, SegmentState segment, Stream stream, byte[] buffer, CancellationTokenSource timeout, CancellationToken ct)
    {
        while (true)
        {
            long remaining;
            lock (run.Gate)
                remaining = Remaining(segment);
            if (remaining == 0)
                return;

            timeout.CancelAfter(Timeout);
            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(BufferSize, remaining)), timeout.Token).ConfigureAwait(false);
            if (read == 0)
            {
                if (segment.End >= 0)
                    throw new IOException("The server closed the connection before the segment was complete.");
                lock (run.Gate)
                {
                    // An open-ended download is complete when the server says so by closing.
                    segment.End = segment.Start + segment.Downloaded - 1;
                    run.Transfer.TotalBytes = run.Item.TotalBytes = segment.End + 1;
                }
                return;
            }

            await run.Limiter.WaitAsync(read, ct).ConfigureAwait(false);
            await _global.WaitAsync(read, ct).ConfigureAwait(false);
            long at;
            lock (run.Gate)
            {
                // The segment may have been halved meanwhile.
                read = (int)Math.Min(read, Remaining(segment));
                at = segment.Start + segment.Downloaded;
            }
            if (read <= 0)
                return;
            try
            {
                await RandomAccess.WriteAsync(run.File, buffer.AsMemory(0, read), at, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw DiskError(ex);
            }
            lock (run.Gate)
            {
                segment.Downloaded += read;
                run.Active[segment] = run.Active.GetValueOrDefault(segment) + read;
                run.Received += read;
            }
            if (!run.Receiving)
            {
                run.Receiving = true;
                run.Item.Status = DownloadStatus.Downloading;
                run.Item.StatusDetail = null;
                run.Changed?.Invoke(run.Item);
            }
        }
    }

    /// <summary>Sets the live figures: bytes, speed over the last three seconds, time left, and each segment.</summary>
    private long Report(Run run, Queue<(long Time, long Bytes)> samples, long lastTick)
    {
        long now = Stopwatch.GetTimestamp();
        double seconds = Math.Max((now - lastTick) / (double)Stopwatch.Frequency, 0.001);
        SegmentSnapshot[] live;
        long done, received;
        lock (run.Gate)
        {
            foreach (SegmentState s in run.Active.Keys.ToArray())
            {
                double instant = run.Active[s] / seconds;
                run.Speeds[s] = run.Speeds.TryGetValue(s, out double previous) ? (previous + instant) / 2 : instant;
                run.Active[s] = 0;
            }
            live = run.Transfer.Segments
                .Select(s => new SegmentSnapshot(s.Start, s.End, s.Downloaded, run.Active.ContainsKey(s), run.Speeds.GetValueOrDefault(s)))
                .ToArray();
            done = run.Transfer.Segments.Sum(s => s.Downloaded);
            received = run.Received;
        }

        samples.Enqueue((now, received));
        while (samples.Count > 2 && now - samples.Peek().Time > 3 * Stopwatch.Frequency)
            samples.Dequeue();
        (long firstTime, long firstBytes) = samples.Peek();
        double speed = now > firstTime ? (received - firstBytes) / ((now - firstTime) / (double)Stopwatch.Frequency) : 0;

        DownloadItem item = run.Item;
        item.DownloadedBytes = item.LiveDownloaded = done;
        item.Speed = speed;
        item.EtaSeconds = speed > 0 && item.TotalBytes > 0 ? (item.TotalBytes - done) / speed : -1;
        item.ActiveConnections = live.Count(s => s.Active);
        run.Transfer.LiveSegments = live;
        run.Changed?.Invoke(item);
        return now;
    }

    private async Task<T> WithRetriesAsync<T>(DownloadItem item, Action<DownloadItem>? changed, Func<Task<T>> action, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            int max = Math.Clamp(Connection.RetryCount, 0, 1000);
            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (DownloadException ex) when (IsTransient(ex) && attempt <= max && !ct.IsCancellationRequested)
            {
                Log.Info($"Probe failed ({ex.Message}); retry {attempt}/{max}");
                await RetryDelayAsync(item, changed, attempt, max, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Waits the configured delay, saying so in the status detail the list translates.</summary>
    private async Task RetryDelayAsync(DownloadItem item, Action<DownloadItem>? changed, int attempt, int max, CancellationToken ct)
    {
        int seconds = Math.Clamp(Connection.RetryDelaySeconds, 1, 600);
        item.StatusDetail = $"Retrying in {seconds} s ({attempt}/{max})";
        changed?.Invoke(item);
        await Task.Delay(TimeSpan.FromSeconds(seconds), ct).ConfigureAwait(false);
        item.StatusDetail = null;
    }

    /// <summary>Renames the complete part file to the download's name; a file that turned up there meanwhile is kept
    /// and this one takes a free numbered name, unless the download is meant to overwrite.</summary>
    private static void Finish(DownloadItem item, string part)
    {
        try
        {
            if (File.Exists(item.FullPath) && !item.OverwriteExisting)
                item.FileName = DownloadFileNames.FreeName(item.FileName, name => File.Exists(Path.Combine(item.SaveDirectory, name)));
            File.Move(part, item.FullPath, item.OverwriteExisting);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DiskError(ex);
        }
        item.StatusDetail = null;
    }
}
