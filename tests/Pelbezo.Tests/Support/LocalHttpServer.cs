/*
 * Serves fixed answers over HTTP on the loopback address, one request at a time, for tests that
 * need a real server. Routes are registered with Map, which can be chained, and are looked up by
 * exact path; any other path gets a 404. A background loop started by the constructor accepts each
 * request, records its method and path in Requests, and writes the route's status, type and body.
 * Dispose closes the listener, which ends that loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Pelbezo.Tests.Support;

/// <summary>
/// A small web server on 127.0.0.1 for tests: each path answers with a fixed status, type and body, and
/// HEAD answers with the headers alone. Everything it was asked is kept in <see cref="Requests"/>.
/// </summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, string Type, byte[] Body)> _routes = new(StringComparer.Ordinal);

    public LocalHttpServer()
    {
        // Binding to port 0 makes the system pick a free port; the probe is stopped at once so the
        // HttpListener can claim that port for the prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The serve loop runs in the background for the server's lifetime and is not awaited.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<string> Requests { get; } = [];

    public LocalHttpServer Map(string path, string body, string type = "text/html; charset=utf-8", int status = 200) =>
        Map(path, Encoding.UTF8.GetBytes(body), type, status);

    public LocalHttpServer Map(string path, byte[] body, string type = "application/octet-stream", int status = 200)
    {
        // A leading slash is forced so that "a" and "/a" map to the same key, matching the
        // request's AbsolutePath.
        lock (_routes) _routes["/" + path.TrimStart('/')] = (status, type, body);
        return this;
    }

    /// <summary>
    /// The next request is not accepted until the current answer is written and closed.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, which is the loop's only way out.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var request = context.Request;
            var response = context.Response;
            // Only the path is recorded, so query strings do not show up in Requests.
            lock (Requests) Requests.Add(request.HttpMethod + " " + request.Url!.AbsolutePath);
            (int Status, string Type, byte[] Body) route;
            bool found;
            lock (_routes) found = _routes.TryGetValue(request.Url!.AbsolutePath, out route);
            if (!found) route = (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            response.StatusCode = route.Status;
            response.ContentType = route.Type;
            // Content length is set before the HEAD check, so a HEAD answer still reports the full
            // body length.
            response.ContentLength64 = route.Body.Length;
            // A client that disconnects mid-answer is ignored and the loop moves on to the next
            // request.
            try
            {
                if (request.HttpMethod != "HEAD") await response.OutputStream.WriteAsync(route.Body);
                response.Close();
            }
            catch (HttpListenerException) { }
        }
    }

    public void Dispose() => _listener.Close();
}
