/*
 * Probes HTTP(S) addresses for size, byte-range support, file name and content type, and sends
 * requests that follow redirects by hand over one shared HttpClient. ProbeAsync checks the address
 * and passes it to ProbeCoreAsync. That method tries a HEAD and falls back to a one-byte ranged
 * GET, sending each through SendAsync. SendAsync takes its headers from AddHeaders and its client
 * from Client, which caches one client under a key built from the proxy and timeout settings and
 * rebuilds it when that key changes. Failures other than the caller's cancellation become
 * DownloadException through Classify, and non-success statuses through StatusError.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Engine;

/// <summary>
/// The segmented HTTP engine. One HttpClient serves every download; it is rebuilt when the proxy or timeout options
/// change. Redirects are followed here rather than by the handler so the final address is known and an HTTPS page
/// sending to plain HTTP is refused unless the options allow it.
/// </summary>
public sealed partial class HttpEngine : IHttpEngine, IDisposable
{
    /// <summary>
    /// SendAsync throws only when a redirect arrives on hop 10, so ten redirects are followed and
    /// the eleventh fails as Redirected.
    /// </summary>
    private const int MaxRedirects = 10;

    private readonly SettingsService _settings;
    /// <summary>
    /// The limit is read through the delegate on every call, so a settings change takes effect at
    /// once; it yields 0 while the limiter is switched off.
    /// </summary>
    private readonly SpeedLimiter _global;
    /// <summary>
    /// Guards _client and _clientKey together, in Client and in Dispose.
    /// </summary>
    private readonly object _clientGate = new();
    private HttpClient? _client;
    /// <summary>
    /// The settings string the current _client was built from; Client compares it to decide whether
    /// to rebuild.
    /// </summary>
    private string? _clientKey;

    public HttpEngine(SettingsService settings)
    {
        _settings = settings;
        _global = new SpeedLimiter(() => Connection.SpeedLimiterEnabled ? Connection.GlobalSpeedLimit : 0);
    }

    /// <summary>
    /// Read anew on every access, so edited settings are seen by the next request without
    /// restarting the engine.
    /// </summary>
    private ConnectionSettings Connection => _settings.Current.Connection;

    /// <summary>
    /// Out-of-range settings are pulled into 5–600 seconds: 2 gives 5 s and 1000 gives 600 s.
    /// </summary>
    private TimeSpan Timeout => TimeSpan.FromSeconds(Math.Clamp(Connection.TimeoutSeconds, 5, 600));

    /// <summary>What a request sends besides its address; <paramref name="Origin"/> is the address its cookies and sign-in
    /// came with, when the request goes elsewhere (a transfer sent straight to where the probe was redirected).</summary>
    private sealed record RequestInfo(string? UserAgent, string? Referrer, string? Cookies, IReadOnlyDictionary<string, string>? Headers,
        Uri? Origin = null);

    public async Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null, blank or non-http address throws in HttpAddress before any request is sent. No
        // Origin is given, so cookies go only to the host of this first address.
        return await ProbeCoreAsync(HttpAddress(request.Url?.Trim()), new RequestInfo(request.UserAgent, request.Referrer, request.Cookies, request.Headers), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// HEAD first, as it costs the server nothing; a server that refuses HEAD or does not say whether it takes
    /// ranges is asked for the first byte instead, and its answer to that decides.
    /// </summary>
    private async Task<ProbeResult> ProbeCoreAsync(Uri url, RequestInfo info, CancellationToken ct)
    {
        // One linked source bounds the HEAD, the fallback GET and all their redirects together,
        // and still stops when the caller cancels.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        try
        {
            (HttpResponseMessage head, Uri headUrl) = await SendAsync(HttpMethod.Head, url, info, null, timeout.Token).ConfigureAwait(false);
            using (head)
            {
                // The HEAD alone is enough only when it succeeds, advertises byte ranges and gives
                // a positive length. Otherwise the GET below decides, and `using` has already
                // released the HEAD response.
                if (head.IsSuccessStatusCode && head.Headers.AcceptRanges.Contains("bytes") && head.Content.Headers.ContentLength is > 0)
                    return ResultOf(head, headUrl);
            }

            (HttpResponseMessage get, Uri getUrl) = await SendAsync(HttpMethod.Get, url, info, (0, 0), timeout.Token).ConfigureAwait(false);
            // The GET carries Range bytes=0-0. A 206 reply proves ranges work and gives the total
            // in Content-Range; a 200 reply is a server ignoring the range and sending the whole
            // body.
            using (get)
            {
                // An empty file has no first byte to send.
                if (get.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && get.Content.Headers.ContentRange?.Length == 0)
                    return new ProbeResult { FinalUrl = getUrl, StatusCode = 416, TotalBytes = 0, FileName = DownloadFileNames.FromUrl(getUrl) };
                // Throws the DownloadException from StatusError, which the catch filter below lets
                // through unchanged.
                EnsureSuccess(get, getUrl);
                return ResultOf(get, getUrl);
            }
        }
        catch (Exception ex) when (ex is not DownloadException && !ct.IsCancellationRequested)
        {
            // When the caller's token is cancelled, OperationCanceledException propagates as it
            // is; when only the internal timeout fired, Classify turns it into a Timeout error.
            throw Classify(ex);
        }
    }

    /// <summary>
    /// Only addresses WebAddresses accepts as http(s) go on; everything else fails as Unknown.
    /// </summary>
    private static Uri HttpAddress(string? text) => WebAddresses.TryParseHttp(text, out Uri? url)
        ? url
        : throw new DownloadException(DownloadErrorKind.Unknown, "The address is not an http(s) address.");

    private static ProbeResult ResultOf(HttpResponseMessage response, Uri finalUrl)
    {
        HttpContentHeaders content = response.Content.Headers;
        bool partial = response.StatusCode == HttpStatusCode.PartialContent;
        // For 206 the size comes from Content-Range, so "bytes 0-0/5000" gives 5000; for any other
        // status it is Content-Length, and a missing value gives -1.
        long total = partial ? content.ContentRange?.Length ?? -1 : content.ContentLength ?? -1;
        string? type = content.ContentType?.MediaType;
        // The RFC 5987 filename* value wins over the plain filename; surrounding quotes and spaces
        // are trimmed.
        string? name = content.ContentDisposition is { } disposition
            ? (disposition.FileNameStar ?? disposition.FileName)?.Trim('"', ' ')
            : null;
        // AcceptRanges is true for a 206, or for a HEAD advertising bytes. A 200 GET that
        // advertises ranges still counts as false. The file name has backslashes turned into
        // slashes before Path.GetFileName, so "..\\dir\\a.zip" becomes "a.zip"; a blank name falls
        // back to one taken from the final address.
        return new ProbeResult
        {
            FinalUrl = finalUrl,
            StatusCode = (int)response.StatusCode,
            TotalBytes = total,
            AcceptRanges = partial || (response.Headers.AcceptRanges.Contains("bytes") && response.RequestMessage?.Method == HttpMethod.Head),
            ContentType = type,
            FileName = string.IsNullOrWhiteSpace(name) ? DownloadFileNames.FromUrl(finalUrl) : Path.GetFileName(name.Replace('\\', '/')),
            IsHtml = type is "text/html" or "application/xhtml+xml",
        };
    }

    /// <summary>Sends one request and follows redirects; the caller owns the response.</summary>
    private async Task<(HttpResponseMessage Response, Uri FinalUrl)> SendAsync(HttpMethod method, Uri url, RequestInfo info,
        (long From, long? To)? range, CancellationToken ct)
    {
        // Taken once per call, so every hop of one request uses the same client even if settings
        // change meanwhile.
        HttpClient client = Client();
        Uri current = url;
        for (int hop = 0; ; hop++)
        {
            // A new message for every hop, since an HttpRequestMessage cannot be sent twice.
            using var request = new HttpRequestMessage(method, current);
            // Each hop's host is compared, ignoring case, with Origin or else the first address. A
            // redirect to another host therefore loses the cookies and Authorization; port and
            // scheme are not compared.
            AddHeaders(request, info, sameHost: string.Equals(current.Host, (info.Origin ?? url).Host, StringComparison.OrdinalIgnoreCase));
            // The range is sent again on every hop.
            if (range is { } r)
                request.Headers.Range = new RangeHeaderValue(r.From, r.To);
            // Returns once the headers arrive, leaving the body as a stream for the caller to
            // read.
            HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            // Only these five codes with a Location are followed; a 300, a 304 or a redirect
            // without Location goes back to the caller as an ordinary response.
            if (code is not (301 or 302 or 303 or 307 or 308) || response.Headers.Location is not { } location)
                return (response, current);

            // The redirect response is released before the next hop, so its connection returns to
            // the pool.
            response.Dispose();
            Uri next = location.IsAbsoluteUri ? location : new Uri(current, location);
            if (hop >= MaxRedirects)
                throw new DownloadException(DownloadErrorKind.Redirected, $"HTTP {code}: too many redirects from {url.Host}", code);
            // An HTTPS-to-HTTP downgrade is checked before the scheme check below and refused
            // unless the connection settings allow it.
            if (current.Scheme == "https" && next.Scheme == "http" && !Connection.AllowHttpsToHttpRedirect)
                throw new DownloadException(DownloadErrorKind.Redirected, $"HTTP {code}: {current.Host} redirects from HTTPS to plain HTTP", code);
            // Any other scheme, such as ftp, ends the request.
            if (next.Scheme is not ("http" or "https"))
                throw new DownloadException(DownloadErrorKind.Redirected, $"HTTP {code}: {current.Host} redirects to a {next.Scheme} address", code);
            current = next;
        }
    }

    /// <summary>The request's user agent, referrer and headers; its cookies and sign-in only go to the host they came with.</summary>
    private void AddHeaders(HttpRequestMessage request, RequestInfo info, bool sameHost)
    {
        // The request's own user agent overrides the configured one; when both are blank no
        // User-Agent is sent.
        string agent = string.IsNullOrWhiteSpace(info.UserAgent) ? Connection.UserAgent : info.UserAgent;
        if (!string.IsNullOrWhiteSpace(agent))
            request.Headers.TryAddWithoutValidation("User-Agent", agent);
        if (!string.IsNullOrWhiteSpace(info.Referrer))
            request.Headers.TryAddWithoutValidation("Referer", info.Referrer);
        if (sameHost && !string.IsNullOrWhiteSpace(info.Cookies))
            request.Headers.TryAddWithoutValidation("Cookie", info.Cookies);
        if (info.Headers is not null)
        {
            foreach ((string name, string value) in info.Headers)
            {
                // Range is always skipped, because SendAsync sets it from its own argument. Cookie
                // and Authorization are skipped only when the hop is on another host.
                if (name.Equals("Range", StringComparison.OrdinalIgnoreCase) || (!sameHost && (name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Authorization", StringComparison.OrdinalIgnoreCase))))
                    continue;
                // Removing first makes a custom header replace one set above, such as User-Agent
                // or Referer, instead of adding a second value.
                request.Headers.Remove(name);
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
        // Ranges count bytes of the file itself, so nothing may be compressed on the way.
        request.Headers.AcceptEncoding.Clear();
        // Together with AutomaticDecompression off in Client, byte offsets stay those of the
        // stored file.
        request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
    }

    private HttpClient Client()
    {
        ProxySettings proxy = _settings.Current.Proxy;
        // Every setting that shapes the handler goes into the key, the password in its protected
        // form; any change gives a new client on the next call.
        string key = string.Join('|', proxy.Mode, proxy.Host, proxy.Port, proxy.Username, proxy.ProtectedPassword,
            string.Join(',', proxy.Bypass), Timeout.TotalSeconds);
        lock (_clientGate)
        {
            // The cached client is reused only while the key is unchanged.
            if (_client is not null && _clientKey == key)
                return _client;
            // ProxyFactory reports through useProxy whether the handler should use a proxy at all.
            IWebProxy? webProxy = ProxyFactory.Create(proxy, out bool useProxy);
            // Redirects are off so SendAsync can check each hop, and cookies are off so the Cookie
            // header goes out as given. ConnectTimeout bounds only connecting, and 256 connections
            // per server leave room for many segments to one host. Pooled connections are replaced
            // after five minutes.
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseProxy = useProxy,
                Proxy = webProxy,
                ConnectTimeout = Timeout,
                MaxConnectionsPerServer = 256,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            };
            // The client it replaces may still have transfers running; its idle connections close by themselves.
            _client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // The key is set with the client under the same lock, so the two always match.
            _clientKey = key;
            return _client;
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, Uri url)
    {
        if (!response.IsSuccessStatusCode)
            throw StatusError((int)response.StatusCode, response.ReasonPhrase, url);
    }

    internal static DownloadException StatusError(int code, string? reason, Uri url)
    {
        // For example 403 gives Forbidden, 410 gives NotFound, 416 gives ResumeMismatch and 503
        // gives ServerError; 400 or 429 fall to Http.
        DownloadErrorKind kind = code switch
        {
            401 or 403 => DownloadErrorKind.Forbidden,
            404 or 410 => DownloadErrorKind.NotFound,
            416 => DownloadErrorKind.ResumeMismatch,
            >= 500 => DownloadErrorKind.ServerError,
            _ => DownloadErrorKind.Http,
        };
        string text = string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason})";
        // A 404 with reason "Not Found" reads "HTTP 404 (Not Found) from host". The code is kept
        // on the exception as its HTTP status.
        return new DownloadException(kind, $"HTTP {code}{text} from {url.Host}", code);
    }

    /// <summary>Names a failure that is not a <see cref="DownloadException"/> yet.</summary>
    internal static DownloadException Classify(Exception ex)
    {
        // Order matters: the TLS and connect cases come before the general HttpRequestException
        // case, which would otherwise catch all three.
        switch (ex)
        {
            // An existing DownloadException comes back as the same object.
            case DownloadException known:
                return known;
            // An AuthenticationException anywhere in the inner chain marks a TLS failure.
            case HttpRequestException when Find<AuthenticationException>(ex) is not null:
                return new DownloadException(DownloadErrorKind.Tls, "The secure connection failed: " + ex.Message, null, ex);
            // Socket errors meaning the host could not be resolved or reached are Connect; other
            // socket errors fall to Network below.
            case HttpRequestException when Find<SocketException>(ex) is { } socket && socket.SocketErrorCode is
                SocketError.ConnectionRefused or SocketError.HostNotFound or SocketError.HostUnreachable
                or SocketError.NetworkUnreachable or SocketError.TryAgain or SocketError.NoData:
                return new DownloadException(DownloadErrorKind.Connect, "Could not connect: " + ex.Message, null, ex);
            case HttpRequestException or IOException or SocketException:
                return new DownloadException(DownloadErrorKind.Network, "The connection failed: " + ex.Message, null, ex);
            // TaskCanceledException is an OperationCanceledException, so cancelled requests are
            // reported as timeouts.
            case TimeoutException or OperationCanceledException:
                return new DownloadException(DownloadErrorKind.Timeout, "The server stopped answering.", null, ex);
            case UnauthorizedAccessException:
                return new DownloadException(DownloadErrorKind.FileAccess, ex.Message, null, ex);
            default:
                return new DownloadException(DownloadErrorKind.Unknown, ex.Message, null, ex);
        }
    }

    /// <summary>A disk failure while writing: full, or not allowed.</summary>
    private static DownloadException DiskError(Exception ex) =>
        ex is IOException io && (io.HResult & 0xFFFF) is 39 or 112 or 28
            ? new DownloadException(DownloadErrorKind.DiskFull, "The disk is full: " + ex.Message, null, ex)
            : new DownloadException(DownloadErrorKind.FileAccess, "The file could not be written: " + ex.Message, null, ex);

    /// <summary>Failures worth another try: the network, the server being busy or broken for a moment.</summary>
    internal static bool IsTransient(DownloadException ex) =>
        ex.HttpStatus is { } code ? code >= 500 || code is 408 or 429 : ex.Kind is DownloadErrorKind.Network or DownloadErrorKind.Timeout;

    /// <summary>
    /// Walks ex and then each InnerException in turn, returning the first of type T, or null when
    /// the chain has none.
    /// </summary>
    private static T? Find<T>(Exception ex) where T : Exception
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is T found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Releases the current client under the lock so it cannot race Client; a later Client call
    /// would build a new one.
    /// </summary>
    public void Dispose()
    {
        lock (_clientGate)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
