using System.Net;
using System.Net.Http;
using System.Windows;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// The Site Grabber on the real program: pages are read with the user's proxy, agent and timeout, sizes come
/// from the download engine's own probe (with the row's referrer and cookies), and what is chosen goes through
/// the same add procedure as every other download.
/// </summary>
public sealed class CoreGrabberBackend : IGrabberBackend
{
    private readonly CoreServices _core;

    // The grabber window, as a plain Delegate: the scan and the probes run where WPF is missing too (the tests).
    private readonly Delegate? _owner;

    /// <summary>The chosen links' reports show over <paramref name="owner"/> (the grabber window).</summary>
    public CoreGrabberBackend(CoreServices core, Func<Window?> owner) : this(core) => _owner = owner;

    /// <summary>The chosen links' reports show over the main window.</summary>
    public CoreGrabberBackend(CoreServices core) => _core = core;

    public IReadOnlyList<Category> Categories => _core.Settings.Current.Categories;

    public IReadOnlyList<QueueDefinition> Queues => _core.Queues.Queues;

    public string ResolveSaveDirectory(string categoryKey) => _core.Downloads.ResolveSaveDirectory(categoryKey);

    public async Task<GrabResult> ScanAsync(Uri page, GrabberOptions options, IProgress<GrabberProgress>? progress, CancellationToken ct)
    {
        var settings = _core.Settings.Current;
        using var handler = new SocketsHttpHandler
        {
            Proxy = ProxyFactory.Create(settings.Proxy, out var useProxy),
            UseProxy = useProxy,
            AutomaticDecompression = DecompressionMethods.All,
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Math.Max(5, settings.Connection.TimeoutSeconds)) };
        http.DefaultRequestHeaders.UserAgent.TryParseAdd(settings.Connection.UserAgent);
        return await LinkGrabber.ScanAsync(http, page, options, Categories, progress, ct).ConfigureAwait(false);
    }

    public async Task<long?> ProbeSizeAsync(NewDownloadRequest request, CancellationToken ct)
    {
        var probe = await _core.Downloads.ProbeAsync(request, ct).ConfigureAwait(false);
        return probe.TotalBytes >= 0 ? probe.TotalBytes : null;
    }

    public Task<int> AddAsync(IReadOnlyList<NewDownloadRequest> requests, string queueId, bool start) =>
        DownloadFlow.AddManyAsync(requests, ((Func<Window?>?)_owner)?.Invoke()!, queueId, start);
}
