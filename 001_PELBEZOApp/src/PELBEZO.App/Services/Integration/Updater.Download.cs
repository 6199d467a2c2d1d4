using System.Diagnostics;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// The installer half of the updater: the file comes down through the download engine into the
/// update folder, over https only, and is handed on only when its SHA-256 (and size, when the
/// manifest gives one) match the manifest.
/// </summary>
internal sealed partial class Updater
{
    /// <summary>An installer is one file from one server; a few connections are enough.</summary>
    private const int InstallerConnections = 4;

    public async Task<string> DownloadInstallerAsync(UpdateManifest manifest,
        IProgress<UpdateProgress> progress, Action onVerifying, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Directory.CreateDirectory(_downloadDir);
        RemoveStaleInstallers(manifest.Version);
        var file = Path.Combine(_downloadDir, $"PELBEZO-Setup-{manifest.Version}.exe");

        // An installer finished by an earlier run is used again if it still checks out.
        if (File.Exists(file))
        {
            onVerifying();
            if (await MatchesAsync(file, manifest, ct).ConfigureAwait(false))
                return file;
            TryDelete(file);
        }

        var clock = Stopwatch.StartNew();
        long total = manifest.Size ?? 0;
        var bytes = new Progress<long>(received => progress.Report(
            new UpdateProgress(received, total, clock.Elapsed.TotalSeconds > 0 ? received / clock.Elapsed.TotalSeconds : 0)));
        await DownloadAsync(manifest.Url, file, InstallerConnections, preallocate: true, bytes, ct).ConfigureAwait(false);

        onVerifying();
        bool matches;
        try
        {
            matches = await MatchesAsync(file, manifest, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(UpdateFailure.Disk, "The downloaded installer could not be read.", ex);
        }
        if (!matches)
        {
            // Never left where a later run would pick it up.
            TryDelete(file);
            throw new UpdateException(UpdateFailure.Damaged, "The downloaded installer does not match the manifest's SHA-256.");
        }
        return file;
    }

    /// <summary>Downloads over https only (the engine itself refuses a redirect down to http), and
    /// names each engine failure by what the update window tells the user.</summary>
    private async Task DownloadAsync(Uri url, string file, int connections, bool preallocate, IProgress<long>? progress, CancellationToken ct)
    {
        if (url.Scheme != Uri.UriSchemeHttps)
            throw new UpdateException(UpdateFailure.InvalidManifest, $"Updates are only fetched over https, not from {url.Scheme}://{url.Host}.");
        try
        {
            await _engine.DownloadAsync(url, file, connections, preallocate, progress, ct).ConfigureAwait(false);
        }
        catch (DownloadException ex)
        {
            Log.Warn($"An update download from {url.Host} failed", ex);
            throw new UpdateException(ex.Kind switch
            {
                DownloadErrorKind.DiskFull or DownloadErrorKind.FileAccess => UpdateFailure.Disk,
                DownloadErrorKind.Http or DownloadErrorKind.NotFound or DownloadErrorKind.Forbidden or DownloadErrorKind.Redirected
                    or DownloadErrorKind.WebPage or DownloadErrorKind.UnexpectedContent or DownloadErrorKind.ResumeMismatch => UpdateFailure.Server,
                _ => UpdateFailure.Network,
            }, ex.Message, ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(UpdateFailure.Disk, "The update could not be saved: " + ex.Message, ex);
        }
    }
}
