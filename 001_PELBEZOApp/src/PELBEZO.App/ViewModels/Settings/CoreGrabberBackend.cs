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
public sealed class CoreGrabberBackend(CoreServices core, Func<Window?> owner) : IGrabberBackend
{
    public IReadOnlyList<Category> Categories => core.Settings.Current.Categories;

    public IReadOnlyList<QueueDefinition> Queues => core.Queues.Queues;

    public string ResolveSaveDirectory(string categoryKey) => core.Downloads.ResolveSaveDirectory(categoryKey);

    public async Task<GrabResult> ScanAsync(Uri page, GrabberOptions options, IProgress<GrabberProgress>? progress, CancellationToken ct)
    {
        var settings = core.Settings.Current;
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
        var probe = await core.Downloads.ProbeAsync(request, ct).ConfigureAwait(false);
        return probe.TotalBytes >= 0 ? probe.TotalBytes : null;
    }

    public Task<int> AddAsync(IReadOnlyList<NewDownloadRequest> requests, string queueId, bool start) =>
        DownloadFlow.AddManyAsync(requests, owner()!, queueId, start);
}
