using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// The picker's thumbnails: fetched once over HTTP through the user's proxy, kept in the data
/// folder's thumbnail cache under a hash of their address, and decoded no wider than the rows
/// show them, so a long playlist neither downloads nor holds full-size images twice. The reading, the
/// fetching and the decoding stay off the caller's (UI) thread; the image comes back frozen, usable on any.
/// </summary>
public sealed class DiskThumbnailLoader : IThumbnailLoader
{
    /// <summary>
    /// This is the only limit on a fetch: the client's own Timeout is infinite, and this one covers
    /// both the headers and the body through the linked token.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(20);

    private readonly string _cacheDir;
    private readonly Func<AppSettings> _settings;
    private readonly int _maxSize;
    private readonly object _clientGate = new();
    private HttpClient? _client;
    private string? _clientKey;

    public DiskThumbnailLoader(string cacheDir, Func<AppSettings> settings, int maxSize = 384)
    {
        _cacheDir = cacheDir;
        _settings = settings;
        _maxSize = maxSize;
    }

    public async Task<ImageSource?> LoadAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        // The cache file is the lowercase hex SHA-256 of the absolute address plus ".img", which
        // is 64 hex characters. The same address always maps to the same file, while addresses
        // that differ only in their query map to different files.
        string file = Path.Combine(_cacheDir, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))) + ".img");
        byte[]? bytes = null;
        try
        {
            if (File.Exists(file)) bytes = await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("A cached thumbnail could not be read", ex); }

        // Records whether the bytes came from the network. That decides whether a bad image is
        // deleted from the cache (cached copy) or never written (fresh copy).
        bool fetched = bytes is null;
        if (bytes is null)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(FetchTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.TryAddWithoutValidation("User-Agent", _settings().Connection.UserAgent);
                // Reading only the headers first lets a failed status return before any body is
                // downloaded.
                using var response = await Client().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                Log.Warn("A thumbnail could not be fetched from " + uri.Host, ex);
                return null;
            }
        }

        var image = Decode(bytes);
        if (image is null)
        {
            // Not an image WPF can read: a cached copy is dropped, a fresh one is not kept.
            if (!fetched) TryDelete(file);
            return null;
        }
        if (fetched)
        {
            // The image is in hand: a closing picker does not stop it from being kept.
            try { await File.WriteAllBytesAsync(file, bytes, CancellationToken.None).ConfigureAwait(false); }
            catch (IOException ex) { Log.Warn("A thumbnail could not be cached", ex); }
            catch (UnauthorizedAccessException ex) { Log.Warn("A thumbnail could not be cached", ex); }
        }
        return image;
    }

    private ImageSource? Decode(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, which Freeze needs and which leaves
            // the MemoryStream unused afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the width is capped; the height follows the image's aspect ratio.
            image.DecodePixelWidth = _maxSize;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException ex) { Log.Warn("A broken cached thumbnail could not be removed", ex); }
        catch (UnauthorizedAccessException ex) { Log.Warn("A broken cached thumbnail could not be removed", ex); }
    }

    /// <summary>One client per proxy setting: a changed proxy takes effect on the next thumbnail.</summary>
    private HttpClient Client()
    {
        ProxySettings proxy = _settings().Proxy;
        // Every proxy field is part of the key, so a change to any of them, the password included,
        // builds a new client.
        string key = string.Join('|', proxy.Mode, proxy.Host, proxy.Port, proxy.Username, proxy.ProtectedPassword, string.Join(',', proxy.Bypass));
        // Concurrent loads share one client; the lock keeps two of them from each building a
        // client for the same key.
        lock (_clientGate)
        {
            if (_client is not null && _clientKey == key) return _client;
            IWebProxy? webProxy = ProxyFactory.Create(proxy, out bool useProxy);
            _client = new HttpClient(new SocketsHttpHandler { UseProxy = useProxy, Proxy = webProxy, AutomaticDecompression = DecompressionMethods.All })
            { Timeout = Timeout.InfiniteTimeSpan };
            _clientKey = key;
            return _client;
        }
    }
}
