using System.Net;
using System.Net.Sockets;

namespace Pelbezo.Tests.Queues;

/// <summary>
/// Files on 127.0.0.1 for the queue tests: "/slow" trickles 20 MB for a download that is still running when the
/// test acts, "/missing" answers 404, any other path is 64 KiB sent in two halves with a pause between, so two
/// files downloading at once would overlap here. Records which file was asked for first and how many were open.
/// </summary>
internal sealed class QueueTestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly List<string> _first = [];
    private readonly Dictionary<string, int> _served = [];
    private readonly HashSet<string> _open = [];
    private readonly Dictionary<string, int> _openCount = [];
    private int _mostAtOnce;

    public QueueTestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Prefix = "http://127.0.0.1:" + port + "/";
        _listener.Prefixes.Add(Prefix);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string Prefix { get; }

    public string Url(string path) => Prefix + path.TrimStart('/');

    public static byte[] Body(string path) =>
        [.. Enumerable.Range(0, 64 * 1024).Select(i => (byte)(i * 7 + path[^1]))];

    /// <summary>The paths in the order their first request came.</summary>
    public IReadOnlyList<string> FirstRequests { get { lock (_gate) return [.. _first]; } }

    /// <summary>The most different files that had a response open at the same time.</summary>
    public int MostFilesAtOnce { get { lock (_gate) return _mostAtOnce; } }

    /// <summary>Whole bodies sent for a path.</summary>
    public int Served(string path) { lock (_gate) return _served.GetValueOrDefault(path); }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var response = context.Response;
        lock (_gate)
        {
            if (!_first.Contains(path)) _first.Add(path);
            _openCount[path] = _openCount.GetValueOrDefault(path) + 1;
            _open.Add(path);
            _mostAtOnce = Math.Max(_mostAtOnce, _open.Count);
        }
        try
        {
            if (path == "/missing")
            {
                response.StatusCode = 404;
                return;
            }
            var slow = path == "/slow";
            var length = slow ? 20L * 1024 * 1024 : 64 * 1024;
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = length;
            if (context.Request.HttpMethod == "HEAD") return;
            var stream = response.OutputStream;
            if (slow)
            {
                var chunk = new byte[16 * 1024];
                for (long sent = 0; sent < length; sent += chunk.Length)
                {
                    await stream.WriteAsync(chunk);
                    await Task.Delay(20);
                }
            }
            else
            {
                var body = Body(path);
                await stream.WriteAsync(body.AsMemory(0, body.Length / 2));
                await stream.FlushAsync();
                await Task.Delay(150);
                await stream.WriteAsync(body.AsMemory(body.Length / 2));
            }
            lock (_gate) _served[path] = _served.GetValueOrDefault(path) + 1;
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The client went away (paused, stopped).
        }
        finally
        {
            lock (_gate)
            {
                if (--_openCount[path] == 0) _open.Remove(path);
            }
            try { response.Close(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); }
        catch (ObjectDisposedException) { }
    }
}
