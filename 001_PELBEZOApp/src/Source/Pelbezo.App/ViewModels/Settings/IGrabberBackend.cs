using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Everything the Site Grabber needs from the rest of the program.</summary>
public interface IGrabberBackend
{
    IReadOnlyList<Category> Categories { get; }
    IReadOnlyList<QueueDefinition> Queues { get; }
    string ResolveSaveDirectory(string categoryKey);

    /// <summary>
    /// Fetches the page and lists what it links to.
    /// </summary>
    Task<GrabResult> ScanAsync(
        Uri page, GrabberOptions options, IProgress<GrabberProgress>? progress, CancellationToken ct);

    Task<long?> ProbeSizeAsync(NewDownloadRequest request, CancellationToken ct);

    /// <summary>Adds the results to the manager, optionally filing them into a queue and
    /// starting them. Returns how many were added.</summary>
    Task<int> AddAsync(IReadOnlyList<NewDownloadRequest> requests, string queueId, bool start);
}
