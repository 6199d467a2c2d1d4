/*
 * Runs an HTTP server on a free loopback port and answers requests from a table of routes, each
 * being a file body or a redirect. Each request runs on its own task, so the per-path counters are
 * concurrent dictionaries and the byte total is updated with `Interlocked`. For every GET,
 * `ServeAsync` counts the request and stores its headers before looking up the route. It then
 * answers 404, a redirect, a 503 while failures remain, or the body, either whole or as one parsed
 * range. Tests read the counters afterwards through `Gets`, `MostOpen`, `BytesSent` and
 * `LastHeaders`.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Pelbezo.Tests.Support;

/// <summary>
/// Files on 127.0.0.1 for the download tests, served the way real servers do: byte ranges (206 with Content-Range)
/// or not at all, an optional per-connection trickle, redirects, and a number of 503 answers before the file. It
/// counts the body bytes it sent and the most transfers one file had open at once; a probe for the first byte only
/// ("bytes=0-0") is not counted as a transfer.
/// </summary>
public sealed class RangeFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys always start with a single "/", matching `request.Url.AbsolutePath`.
    /// </summary>
    private readonly ConcurrentDictionary<string, Route> _routes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _gets = new(StringComparer.Ordinal);
    /// <summary>
    /// `_open` tracks transfers in flight per path, and `_mostOpen` keeps the highest value `_open`
    /// ever reached.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _open = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _mostOpen = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, System.Collections.Specialized.NameValueCollection> _lastHeaders = new(StringComparer.Ordinal);
    private long _bytesSent;

    /// <summary>
    /// `FailuresLeft` is a plain mutable field rather than a positional property so that `Volatile`
    /// and `Interlocked` can take it by `ref`.
    /// </summary>
    private sealed record Route(byte[] Body, bool Ranges, int BytesPerSecond, string? RedirectTo, int RedirectStatus)
    {
        public int FailuresLeft;
    }

    public RangeFileServer()
    {
        // Binding to port 0 lets the OS pick a free port. The probe listener is stopped so
        // `HttpListener` can bind that port for both host names.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Prefixes.Add($"http://localhost:{port}/");   // a second host name, for redirects to another host
        _listener.Start();
        // The accept loop runs in the background until `Dispose` closes the listener.
        _ = Task.Run(AcceptAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Leading slashes are trimmed, so "a" and "/a" give the same URL.
    /// </summary>
    public string Url(string path) => BaseUrl + path.TrimStart('/');

    /// <summary>Body bytes sent since the start or the last <see cref="ResetCounters"/>.</summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);

    /// <summary>
    /// Returns 0 for a path that has never been requested.
    /// </summary>
    public int Gets(string path) => _gets.GetValueOrDefault("/" + path.TrimStart('/'));

    public int MostOpen(string path) => _mostOpen.GetValueOrDefault("/" + path.TrimStart('/'));

    /// <summary>The headers of the last GET for the path.</summary>
    public System.Collections.Specialized.NameValueCollection? LastHeaders(string path) => _lastHeaders.GetValueOrDefault("/" + path.TrimStart('/'));

    public static byte[] RandomBytes(int length, int seed = 1)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>Serves <paramref name="body"/> at the path; <paramref name="failFirst"/> GETs are answered 503 first
    /// (and HEADs too while any are left).</summary>
    public RangeFileServer Serve(string path, byte[] body, bool ranges = true, int bytesPerSecond = 0, int failFirst = 0)
    {
        _routes["/" + path.TrimStart('/')] = new Route(body, ranges, bytesPerSecond, null, 0) { FailuresLeft = failFirst };
        return this;
    }

    public RangeFileServer Redirect(string path, string to, int status = 302)
    {
        _routes["/" + path.TrimStart('/')] = new Route([], false, 0, to, status);
        return this;
    }

    /// <summary>
    /// `_open` is left alone so that transfers still running decrement from their true count.
    /// </summary>
    public void ResetCounters()
    {
        Interlocked.Exchange(ref _bytesSent, 0);
        _gets.Clear();
        _mostOpen.Clear();
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes this await throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // The context is not awaited here, so several connections to one file can be served at
            // once.
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = request.Url!.AbsolutePath;
        bool get = request.HttpMethod == "GET";
        string? range = request.Headers["Range"];
        // A "bytes=0-0" request is only a probe, so it is counted in `_gets` but not as an open
        // transfer.
        bool transfer = get && range != "bytes=0-0";
        if (get)
        {
            // This runs before the route lookup, so GETs answered with 404, a redirect or a 503
            // are counted too.
            _gets.AddOrUpdate(path, 1, (_, n) => n + 1);
            _lastHeaders[path] = request.Headers;
        }
        if (transfer)
        {
            int open = _open.AddOrUpdate(path, 1, (_, n) => n + 1);
            _mostOpen.AddOrUpdate(path, open, (_, n) => Math.Max(n, open));
        }
        try
        {
            if (!_routes.TryGetValue(path, out Route? route))
            {
                response.StatusCode = 404;
                return;
            }
            if (route.RedirectTo is { } to)
            {
                response.StatusCode = route.RedirectStatus;
                response.RedirectLocation = to;
                return;
            }
            // Only a GET uses up a failure. A HEAD sees 503 while any remain but leaves the count
            // unchanged.
            if (Volatile.Read(ref route.FailuresLeft) > 0)
            {
                if (get)
                    Interlocked.Decrement(ref route.FailuresLeft);
                response.StatusCode = 503;
                return;
            }

            long from = 0, last = route.Body.Length - 1;
            if (route.Ranges)
            {
                response.Headers["Accept-Ranges"] = "bytes";
                // For a 1000-byte body, "bytes=100-199" gives from 100 and last 199,
                // "bytes=900-1999" clamps last to 999, and "bytes=100-" runs to the end. Without
                // ranges, the Range header is ignored and the whole body goes out as 200.
                if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal))
                {
                    string[] parts = range[6..].Split('-');
                    from = long.Parse(parts[0]);
                    if (parts[1].Length > 0)
                        last = Math.Min(long.Parse(parts[1]), last);
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = $"bytes {from}-{last}/{route.Body.Length}";
                }
            }
            response.ContentType = "application/octet-stream";
            // The length is set before the HEAD check, so a HEAD still reports the size.
            response.ContentLength64 = last - from + 1;
            if (request.HttpMethod == "HEAD")
                return;

            const int chunk = 16 * 1024;
            // Writes are made in 16 KiB chunks. For example, 40,000 bytes go out as 16,384, 16,384
            // and 7,232.
            for (long at = from; at <= last; at += chunk)
            {
                int count = (int)Math.Min(chunk, last - at + 1);
                await response.OutputStream.WriteAsync(route.Body.AsMemory((int)at, count));
                Interlocked.Add(ref _bytesSent, count);
                // The trickle waits count/rate seconds per chunk, so 16,384 bytes at 8,192 B/s
                // wait 2 seconds.
                if (route.BytesPerSecond > 0)
                    await Task.Delay(TimeSpan.FromSeconds((double)count / route.BytesPerSecond));
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The client hung up (a pause, or a segment handed to another connection).
        }
        finally
        {
            // This runs whether the transfer finished, failed or was cut off, so `_open` returns
            // to its earlier value.
            if (transfer)
                _open.AddOrUpdate(path, 0, (_, n) => n - 1);
            try { response.Close(); } catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Closing the listener stops the accept loop and ends further requests.
    /// </summary>
    public void Dispose() => _listener.Close();
}
