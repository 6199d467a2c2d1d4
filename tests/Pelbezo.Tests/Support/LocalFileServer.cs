using System.Net;
using System.Net.Sockets;

namespace Pelbezo.Tests.Support;

/// <summary>
/// A small HTTP server on 127.0.0.1 (a free port) that serves the bytes a test puts under a path, and 404
/// for anything else. Files can be replaced while it runs.
/// </summary>
public sealed class LocalFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly Task _loop;

    public LocalFileServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{Port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public int Port { get; }

    public Uri BaseUri { get; }

    /// <summary>Serves <paramref name="content"/> at <paramref name="path"/> (relative, no leading slash).</summary>
    public void Put(string path, byte[] content)
    {
        lock (_files) _files[path.TrimStart('/')] = content;
    }

    public string Url(string path) => new Uri(BaseUri, path).ToString();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        byte[]? body;
        lock (_files) _files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out body);
        try
        {
            if (body is null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                context.Response.ContentType = context.Request.Url.AbsolutePath.EndsWith(".html", StringComparison.Ordinal) ? "text/html" : "application/octet-stream";
                context.Response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(body);
            }
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away; nothing to answer.
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
