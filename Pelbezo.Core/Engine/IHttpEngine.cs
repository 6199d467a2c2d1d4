using Pelbezo.Core.Models;

namespace Pelbezo.Core.Engine;

/// <summary>The HTTP side of PELBEZO: probing an address and fetching files over one or several connections.</summary>
public interface IHttpEngine
{
    /// <summary>Asks the server about the request's address without downloading it: final address, size, resume
    /// support, type and suggested name. Throws <see cref="DownloadException"/> for an answer that is not a file.</summary>
    Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct);

    /// <summary>
    /// Downloads <paramref name="item"/> into its part file and renames that to <see cref="DownloadItem.FullPath"/>
    /// when complete. Progress is kept in <see cref="DownloadItem.Transfer"/>, so a cancelled or crashed run resumes
    /// from there; <paramref name="changed"/> is called (on a worker thread) whenever the live figures move.
    /// Throws <see cref="DownloadException"/> on failure and OperationCanceledException when cancelled.
    /// </summary>
    Task DownloadAsync(DownloadItem item, Action<DownloadItem>? changed, CancellationToken ct);

    /// <summary>Downloads <paramref name="url"/> to <paramref name="targetFile"/> (replacing it) for the app's own
    /// needs: updates and components. <paramref name="progress"/> gets the bytes received so far.</summary>
    Task DownloadAsync(Uri url, string targetFile, int connections, bool preallocate, IProgress<long>? progress, CancellationToken ct);
}
