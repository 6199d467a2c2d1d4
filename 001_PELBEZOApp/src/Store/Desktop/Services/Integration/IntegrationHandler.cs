using System.Text.Json.Nodes;
using Pelbezo.Core;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;
using Pelbezo.App.Views.Dialogs;

namespace Pelbezo.App.Services.Integration;

/// <summary>Runs the requests the extension and other instances send, on the UI thread where a window is involved.</summary>
internal sealed class IntegrationHandler
{
    private readonly SettingsService _settings;
    private readonly ILicenseService _license;
    private readonly AppPaths _paths;
    private readonly AppState _state;
    private readonly ExtensionBridge _bridge;
    private readonly DownloadFlowCore _flow;
    private readonly MediaFormatsService _formats;
    private readonly GrabLinksAssembler _grab;
    private readonly IAppUi _ui;

    private readonly IUiDispatcher _dispatcher;
    private readonly Action<AppCommandLine> _commandLine;
    private volatile bool _stopping;

    /// <summary>Closing down. Error text for a second instance, so it waits and retries until the app is gone.</summary>
    public const string ErrorStopping = "stopping";

    public IntegrationHandler(
        SettingsService settings,
        ILicenseService license,
        AppPaths paths,
        AppState state,
        ExtensionBridge bridge,
        DownloadFlowCore flow,
        MediaFormatsService formats,
        GrabLinksAssembler grab,
        IAppUi ui,
        IUiDispatcher dispatcher,
        Action<AppCommandLine> commandLine)
    {
        _settings = settings;
        _license = license;
        _paths = paths;
        _state = state;
        _bridge = bridge;
        _flow = flow;
        _formats = formats;
        _grab = grab;
        _ui = ui;
        _dispatcher = dispatcher;
        _commandLine = commandLine;
    }

    /// <summary>True once closing has begun. Work already posted to the UI thread checks this before it opens a window.</summary>
    public bool IsStopping => _stopping;

    /// <summary>Closing down: no new work reaches the UI thread.</summary>
    public void Stop() => _stopping = true;

    public async Task<IpcResponse> HandleAsync(IpcRequest request, IpcConnection connection, CancellationToken ct)
    {
        var id = request.Id;
        // Checked before any message is read, so a second instance gets ErrorStopping and retries
        // rather than handing work to a closing app.
        if (_stopping) return IpcResponse.Failure(id, ErrorStopping);
        switch (request.Type)
        {
            case "hostHello":
                // Registers the connection as a browser session while it is still Pending.
                _bridge.OnHostHello(connection, Str(request.Data, "origin"));
                return IpcResponse.Success(id, new JsonObject { ["version"] = Product.Version });

            case "ping":
                _bridge.OnExtensionMessage(connection, Str(request.Data, "version"));
                return IpcResponse.Success(id, CaptureConfigFactory.PingData(CaptureConfigFactory.From(_settings.Current), true));

            case "download":
                _bridge.OnExtensionMessage(connection);
                return HandleDownload(request);

            case "downloadBatch":
                _bridge.OnExtensionMessage(connection);
                return HandleBatch(request);

            case "grabLinks":
                _bridge.OnExtensionMessage(connection);
                return HandleGrabLinks(request, connection);

            case "media":
                _bridge.OnExtensionMessage(connection);
                return HandleMedia(request);

            case "mediaFormats":
                _bridge.OnExtensionMessage(connection);
                return await HandleMediaFormatsAsync(request, ct).ConfigureAwait(false);

            case "show":
                // Only a browser session is marked as extension traffic; another instance asking
                // for the window is not.
                if (connection.IsBrowserSession) _bridge.OnExtensionMessage(connection);
                PostUi(() => { _ui.ShowMainWindow(); return Task.CompletedTask; }, "Showing the main window");
                return IpcResponse.Success(id, new JsonObject());

            case "args":
                // Another PELBEZO run handing over its command line: --register-host and the protocol handler in
                // particular. A browser session must not borrow this to raise the window.
                if (connection.IsBrowserSession)
                {
                    Log.Warn("Refused a command line on a browser session");
                    return IpcResponse.Failure(id, "forbidden");
                }
                var commandLine = AppCommandLine.Parse(IntegrationRequests.GetArgs(request.Data));
                PostUi(() => { _commandLine(commandLine); return Task.CompletedTask; }, "Handling a forwarded command line");
                return IpcResponse.Success(id, new JsonObject());

            // App-to-browser messages the other way; a browser session has no business sending these.
            case "refreshConfig":
            case "hello":
            case "chunk":
            case "status":
            case "getCookies":
                return IpcResponse.Failure(id, "wrong_direction");

            default:
                // Capped at 40 characters so a long type name from the other side cannot flood the
                // log.
                Log.Warn($"Unknown IPC message type '{Truncate(request.Type, 40)}'");
                return IpcResponse.Failure(id, "unknown_type");
        }
    }

    /// <summary>Turns a browser download into a request and queues it, showing the registration dialog without a license.</summary>
    private IpcResponse HandleDownload(IpcRequest request)
    {
        if (!IntegrationRequests.TryGetDownload(request.Data, out var download, out var error))
            return IpcResponse.Failure(request.Id, error ?? "bad_url");

        var r = download.Request;
        // Checked first: Add() lifts a final failure, and a license state change never shows a window, so the
        // registration dialog and the add procedure would show different gates for the same link.
        if (_state.TryHandOffToWaiter(r))
        {
            Log.Info("A browser download refreshed the address of an existing download");
            return Accepted(request.Id, added: true);
        }
        if (!_license.CanDownload)
        {
            PostUi(() => { _ui.ShowRegistration(); return Task.CompletedTask; }, "Showing the registration dialog");
            // Reports added: false, so the extension knows the link was not queued.
            return Accepted(request.Id, added: false);
        }
        // The page's title describes the file when grabbing the address itself did not: an
        // extensionless URL, or one whose name the server never sent and the page names better.
        if (string.IsNullOrWhiteSpace(r.Description) && !string.IsNullOrWhiteSpace(download.PageTitle))
            r.Description = Truncate(download.PageTitle, 500);

        // If closing begins before this runs, the request is kept for later, so a link the
        // extension was told was accepted is not dropped.
        PostUi(() => _flow.AddAsync(r, silent: download.Silent), "Adding a browser download",
            whenStopping: () => _flow.KeepForLater(r));
        return Accepted(request.Id, added: true);
    }

    /// <summary>Opens the link grabber for a list the page sent in one message.</summary>
    private IpcResponse HandleBatch(IpcRequest request)
    {
        var links = IntegrationRequests.GetBatch(request.Data, out var error);
        // An empty result gives the parser's error when there is one, and "no_links" otherwise.
        if (links.Count == 0) return IpcResponse.Failure(request.Id, error ?? "no_links");
        // The batch has at least one link here. The first link's referrer, cookies and user agent
        // stand for the whole batch.
        var shared = links[0];
        var grabberRequest = new GrabberRequest
        {
            PageUrl = WebUrl(Str(request.Data, "pageUrl")),
            PageTitle = Str(request.Data, "pageTitle"),
            Links = links.Select(l => l.Url).ToList(),
            Referrer = shared.Referrer,
            Cookies = shared.Cookies,
            UserAgent = shared.UserAgent,
        };
        PostUi(() => { _ui.ShowGrabber(grabberRequest); return Task.CompletedTask; }, "Opening the link grabber");
        return Accepted(request.Id, added: true);
    }

    /// <summary>Accumulates <c>grabLinks</c> chunks, opening the link grabber once the page is complete.</summary>
    private IpcResponse HandleGrabLinks(IpcRequest request, IpcConnection connection)
    {
        var chunk = IntegrationRequests.GetGrabLinks(request.Data);
        // Chunks are keyed by connection, so pages sending at once do not mix. Null means more
        // chunks are still expected, and each one is acknowledged on its own.
        var done = _grab.Add(connection.Id, chunk);
        if (done is null) return Accepted(request.Id, added: true);
        // All chunks have arrived but no links remain, so the grabber is not opened.
        if (done.Links.Count == 0) return IpcResponse.Failure(request.Id, "no_links");
        if (done.Truncated)
            Log.Warn($"Link Grabber list capped at {done.Links.Count} links");
        var grabberRequest = new GrabberRequest
        {
            PageUrl = done.PageUrl,
            PageTitle = done.PageTitle,
            Links = done.Links.Select(l => l.Url).ToList(),
            Referrer = done.PageUrl,
        };
        PostUi(() => { _ui.ShowGrabber(grabberRequest); return Task.CompletedTask; }, "Opening the link grabber");
        return Accepted(request.Id, added: true);
    }

    private IpcResponse HandleMedia(IpcRequest request)
    {
        if (!IntegrationRequests.TryGetMedia(request.Data, out var media, out var error))
            return IpcResponse.Failure(request.Id, error ?? "bad_url");
        if (!_license.CanDownload)
        {
            PostUi(() => { _ui.ShowRegistration(); return Task.CompletedTask; }, "Showing the registration dialog");
            return Accepted(request.Id, added: false);
        }
        PostUi(() => OpenMediaAsync(media), "Opening a media page");
        return Accepted(request.Id, added: true);
    }

    /// <summary>Probes the page and either opens the picker or, when there is only one choice, starts it.</summary>
    internal async Task OpenMediaAsync(BrowserMedia media)
    {
        var settings = _settings.Current;
        string? cookieFile = null;
        // Cookies are written only when the page sent some and the settings allow it. If writing
        // fails, the download goes on without cookies rather than failing.
        if (media.Cookies.Count > 0 && settings.Media.UseBrowserCookies)
            try
            {
                cookieFile = Pelbezo.Core.Media.NetscapeCookieWriter.Write(_paths.CookiesDir, media.Cookies, "page");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn("Writing the page's cookies failed", ex);
            }

        if (media.IsFinalChoice)
        {
            var request = IntegrationRequests.ToDownloadRequest(media, cookieFile);
            ApplyPreferences(request, settings.Media);
            // This runs on the UI thread through PostUi, and the await resumes there.
            await _flow.AddAsync(request).ConfigureAwait(true);
            return;
        }

        _ui.ShowMediaPicker(MediaPickerRequest.FromBrowser(media, cookieFile));
    }

    /// <summary>The embedding switches a page only carries when it has no say.</summary>
    internal static void ApplyPreferences(Core.Models.NewDownloadRequest request, MediaSettings settings)
    {
        var m = request.Media;
        m.EmbedThumbnail = settings.EmbedThumbnail;
        m.EmbedMetadata = settings.EmbedMetadata;
        // Subtitles are never embedded for audio only. The languages are emptied whenever
        // subtitles are off, and otherwise copied, so later changes to the settings list do not
        // reach this request.
        m.EmbedSubtitles = settings.EmbedSubtitles && !m.AudioOnly;
        m.SubtitleLanguages = m.EmbedSubtitles ? [.. settings.SubtitleLanguages] : [];
        // Only a null description is replaced; an existing one, even blank, is kept.
        request.Description ??= m.Title;
    }

    private async Task<IpcResponse> HandleMediaFormatsAsync(IpcRequest request, CancellationToken ct)
    {
        if (!IntegrationRequests.TryGetMedia(request.Data, out var media, out var error))
            return IpcResponse.Failure(request.Id, error ?? "bad_url");
        try
        {
            // Nothing after this await touches the UI, so it may resume on any thread.
            var formats = await _formats.GetAsync(media.PageUrl, media.Cookies, ct).ConfigureAwait(false);
            Log.Info($"Formats for the inline menu: {(formats["options"] as JsonArray)?.Count ?? 0} option(s), {MediaFormatsService.ByteSize(formats)} bytes");
            return IpcResponse.Success(request.Id, formats);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Warn("Formats for the inline menu failed", ex);
            return IpcResponse.Failure(request.Id, MediaFormatsService.ErrorCode(ex));
        }
    }

    public static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(30);

    /// <summary>Posts <paramref name="work"/> unless closing has begun; <paramref name="whenStopping"/> runs instead when it was skipped.</summary>
    private void PostUi(Func<Task> work, string what, Action? whenStopping = null) =>
        _dispatcher.Post(() =>
        {
            // Checked again on the UI thread: Stop() may run after the post but before the work
            // starts, and no window may open once closing has begun.
            if (!_stopping) return work();
            Log.Info($"{what}: skipped, PELBEZO is closing");
            whenStopping?.Invoke();
            return Task.CompletedTask;
        }, what);

    private static IpcResponse Accepted(string id, bool added) => IpcResponse.Success(id, new JsonObject { ["accepted"] = added });

    /// <summary>A string field, trimmed, or <c>null</c>.</summary>
    private static string? Str(JsonObject? data, string name)
    {
        // Missing fields, non-string values and whitespace-only strings all give null, so callers
        // check one case only.
        return data?[name] is JsonValue value &&
            value.TryGetValue<string>(out var s) &&
            !string.IsNullOrWhiteSpace(s)
                ? s.Trim()
                : null;
    }

    private static string? WebUrl(string? url) =>
        url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https"
            ? url
            : null;

    /// <summary>
    /// Counts UTF-16 code units. For example, a 600-character title becomes its first 500.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
