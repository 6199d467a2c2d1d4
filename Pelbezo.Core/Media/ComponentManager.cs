/*
 * Installs a component by reading its published SHA-256 first, then, in InstallAsync, downloading
 * into a unique staging folder, comparing hashes, unpacking, test-running the executable for its
 * version, and only then moving it over the live folder and recording it in the manifest.
 * EnsureAsync, UpdateYtDlpAsync and RollbackYtDlpAsync each hold a per-folder semaphore for the
 * whole operation, so the same folder is never changed by two callers at once, while different
 * components can install in parallel. GetStatus answers from the manifest, the components folder
 * or the bundled tools folder, in that order. All reads and writes of components.json go through
 * one lock, and StatusChanged is raised after each change.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Media;

/// <summary>
/// Installs yt-dlp, FFmpeg and Deno into the data folder's components folder from the addresses in
/// <see cref="ComponentCatalog"/>. Every download is checked against the checksum list published next to
/// it and must run (report its version) before it replaces anything, so a broken or tampered download
/// never takes the place of a working one. yt-dlp keeps the copy an update replaced, for a rollback.
/// What is installed is recorded in <c>components.json</c>.
/// </summary>
public sealed partial class ComponentManager : IComponentManager, IDisposable
{
    private const string ManifestName = "components.json";
    /// <summary>
    /// Suffix for both the folder holding the replaced copy and its manifest key, e.g. "yt-dlp" and
    /// "yt-dlp.previous".
    /// </summary>
    private const string PreviousSuffix = ".previous";
    /// <summary>
    /// Only the first MiB of a checksum list is decoded and searched.
    /// </summary>
    private const int MaxSumsBytes = 1024 * 1024;

    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    private readonly Uri _base;
    private readonly HttpClient _http;
    /// <summary>
    /// Serializes every read and every read-modify-write of components.json within this instance.
    /// </summary>
    private readonly object _manifestGate = new();
    /// <summary>
    /// One semaphore per component folder, made on first use by Lock and kept for the instance's
    /// life; keyed by folder, so FFmpeg and FFprobe, which share the "ffmpeg" folder, share one.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    /// <param name="downloadBase">Where the catalog's relative addresses point; the published releases unless given.</param>
    /// <param name="handler">The HTTP handler downloads go through; a default one unless given.</param>
    public ComponentManager(AppPaths paths, SettingsService settings, Uri? downloadBase = null, HttpMessageHandler? handler = null)
    {
        _paths = paths;
        _settings = settings;
        _base = downloadBase ?? ComponentCatalog.DefaultBase;
        // With a caller's handler the client leaves it undisposed, so the caller still owns it;
        // Dispose only releases the client.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"PELBEZO/{Product.Version}");
    }

    public event Action<ComponentStatus>? StatusChanged;

    /// <summary>The yt-dlp channel ("stable" or "nightly") the installed copy came from; null when it was not installed here.</summary>
    public string? InstalledYtDlpChannel
    {
        get
        {
            var entry = ReadManifest().GetValueOrDefault(ComponentCatalog.Folder(ComponentKind.YtDlp));
            // Null also when the recorded executable has since been deleted.
            return entry is not null && File.Exists(FullPath(entry.Path)) ? entry.Channel : null;
        }
    }

    public ComponentStatus GetStatus(ComponentKind kind)
    {
        var status = new ComponentStatus { Kind = kind };
        var folder = ComponentCatalog.Folder(kind);
        var exe = ComponentCatalog.Executable(kind);
        // Installed here (recorded with its version), put into the components folder by hand, or shipped
        // in the installer's tools folder.
        var entry = ReadManifest().GetValueOrDefault(folder);
        // The recorded executable's folder is searched for this kind's executable, so FFprobe is
        // found beside the ffmpeg.exe the "ffmpeg" entry records.
        var recorded = entry is not null && Path.GetDirectoryName(FullPath(entry.Path)) is { } dir ? FindExecutable(dir, exe) : null;
        // Falls back to the component's folder, which finds copies placed by hand or left after a
        // manifest entry was removed.
        var path = recorded ?? FindExecutable(Path.Combine(_paths.ComponentsDir, folder), exe);
        // The bundled tools folder is searched only at its top level and only when the components
        // folder has nothing.
        var bundled = path is null ? FindExecutable(AppPaths.BundledToolsDir, exe, recursive: false) : null;
        if ((path ?? bundled) is not { } found) return status;
        status.Installed = true;
        status.Path = found;
        // A version comes only from the manifest; a bundled copy shows "(bundled)" and a
        // hand-placed one none.
        status.Version = recorded is not null ? entry!.Version : bundled is not null ? "(bundled)" : null;
        return status;
    }

    public string? GetPath(ComponentKind kind) => GetStatus(kind) is { Installed: true, Path: { } path } ? path : null;

    public async Task EnsureAsync(ComponentKind kind, IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        // Checked once without the lock so an installed component costs no waiting.
        if (GetPath(kind) is not null) return;
        // Kinds with no source (FFprobe, QuickJS, aria2) cannot be fetched, so a missing one fails
        // here with ComponentMissing.
        var source = ComponentCatalog.SourceOf(kind, Channel())
            ?? throw new DownloadException(DownloadErrorKind.ComponentMissing, $"{ComponentCatalog.Name(kind)} is not offered for download.", null);
        var gate = Lock(source.Folder);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have installed it while this one waited.
            if (GetPath(kind) is not null) return;
            // The checksum list is fetched before the large download, so a list that does not name
            // the file stops everything early.
            var expected = await ReadChecksumAsync(source, ct).ConfigureAwait(false);
            await InstallAsync(kind, source, expected, keepPrevious: false, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null when the installed copy is already current, otherwise the version just
    /// installed.
    /// </summary>
    public async Task<string?> UpdateYtDlpAsync(IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        var channel = Channel();
        var source = ComponentCatalog.SourceOf(ComponentKind.YtDlp, channel)!;
        var gate = Lock(source.Folder);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var expected = await ReadChecksumAsync(source, ct).ConfigureAwait(false);
            var current = ReadManifest().GetValueOrDefault(source.Folder);
            // Skips only when the file exists, came from the same channel and was verified against
            // the same hash; switching channel forces a reinstall even if the hashes match.
            if (current is not null && File.Exists(FullPath(current.Path)) && current.Channel == channel
                && string.Equals(current.Sha256, expected, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // keepPrevious moves the current copy to the ".previous" folder instead of deleting
            // it, which is what RollbackYtDlpAsync later swaps back.
            return await InstallAsync(ComponentKind.YtDlp, source, expected, keepPrevious: true, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Reinstalls the yt-dlp the last update replaced (swapping the two, so a second rollback undoes the first); false when there is none.</summary>
    public async Task<bool> RollbackYtDlpAsync(CancellationToken ct)
    {
        var folder = ComponentCatalog.Folder(ComponentKind.YtDlp);
        var gate = Lock(folder);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = Path.Combine(_paths.ComponentsDir, folder);
            var previous = current + PreviousSuffix;
            // There must be a working executable in the previous folder; an empty or missing one
            // means nothing to roll back.
            if (FindExecutable(previous, ComponentCatalog.Executable(ComponentKind.YtDlp)) is null) return false;
            var swap = current + ".swap";
            // A swap folder left by an interrupted rollback is cleared first, because
            // Directory.Move fails when the destination exists.
            if (Directory.Exists(swap)) Directory.Delete(swap, recursive: true);
            // Three moves swap the folders: current to swap, previous to current, swap to
            // previous; running it twice restores the original pair.
            if (Directory.Exists(current)) Directory.Move(current, swap);
            Directory.Move(previous, current);
            if (Directory.Exists(swap)) Directory.Move(swap, previous);
            UpdateManifest(m =>
            {
                m.TryGetValue(folder, out var now);
                m.TryGetValue(folder + PreviousSuffix, out var before);
                // Manifest entries are swapped with their paths rebased, e.g.
                // "yt-dlp.previous/yt-dlp.exe" becomes "yt-dlp/yt-dlp.exe"; a missing entry
                // removes the other key, and GetStatus then finds the executable through the
                // folder with no version.
                SetOrRemove(m, folder, before is null ? null : Rebase(before, folder + PreviousSuffix, folder));
                SetOrRemove(m, folder + PreviousSuffix, now is null ? null : Rebase(now, folder, folder + PreviousSuffix));
            });
            Log.Info("yt-dlp was rolled back to the copy the last update replaced");
        }
        finally
        {
            gate.Release();
        }
        // Raised after the semaphore is released, so a handler may start another component
        // operation.
        StatusChanged?.Invoke(GetStatus(ComponentKind.YtDlp));
        return true;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Downloads, verifies, unpacks and test-runs a component in a staging folder, then moves it into place.</summary>
    private async Task<string> InstallAsync(ComponentKind kind, ComponentCatalog.Source source, string expected,
        bool keepPrevious, IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        var name = ComponentCatalog.Name(kind);
        // Staging lives inside the components folder so the final Directory.Move stays on one
        // volume, and the GUID keeps concurrent installs apart.
        var staging = Path.Combine(_paths.ComponentsDir, ".staging", source.Folder + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var file = Path.Combine(staging, source.FileName);
            // The catalog's relative address is resolved against the base, so a mirror or local
            // test server only changes _base.
            await DownloadAsync(new Uri(_base, source.FilePath), file, progress, ct).ConfigureAwait(false);
            var actual = await Checksum.ComputeAsync(file, "sha256", null, ct).ConfigureAwait(false);
            // Hex case is ignored, so an upper-case published hash still matches.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"The {name} download was refused: its SHA-256 is {actual}, the published one {expected}");
                // Nothing live has been touched yet; the finally below removes the staging folder
                // and the installed copy keeps working.
                throw new DownloadException(DownloadErrorKind.Verification, $"The {name} download does not match its published checksum.", null);
            }

            var unpacked = Path.Combine(staging, "files");
            Directory.CreateDirectory(unpacked);
            progress?.Report(new ComponentProgress { Stage = "extract" });
            // A zip is unpacked into "files"; a plain executable is moved there under its
            // executable name, so both cases leave one tree to search.
            if (source.IsZip)
                await Task.Run(() => ZipFile.ExtractToDirectory(file, unpacked), ct).ConfigureAwait(false);
            else
                File.Move(file, Path.Combine(unpacked, source.Executable));

            progress?.Report(new ComponentProgress { Stage = "verify" });
            // Searched recursively because an archive may keep the executable in a subfolder; the
            // first match is used.
            var exe = FindExecutable(unpacked, source.Executable)
                ?? throw new DownloadException(DownloadErrorKind.Verification, $"The {name} download does not hold {source.Executable}.", null);
            // Off Windows the execute bits are added, otherwise the test run below could not start
            // it.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            // A download that does not report a version fails with Start before the live folder is
            // replaced.
            var version = await ReadVersionAsync(kind, exe, ct).ConfigureAwait(false)
                ?? throw new DownloadException(DownloadErrorKind.Start, $"The downloaded {name} does not run.", null);

            var target = Path.Combine(_paths.ComponentsDir, source.Folder);
            // The executable's place inside the unpacked tree is kept, so the manifest path
            // becomes folder plus this relative path.
            var relative = Path.GetRelativePath(unpacked, exe);
            // An existing copy is either moved aside as ".previous", discarding any older one, or
            // deleted, so the move below has a free destination.
            if (Directory.Exists(target))
            {
                if (keepPrevious)
                {
                    var previous = target + PreviousSuffix;
                    if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true);
                    Directory.Move(target, previous);
                }
                else
                {
                    Directory.Delete(target, recursive: true);
                }
            }
            Directory.Move(unpacked, target);
            // Only yt-dlp records a channel; UpdateYtDlpAsync compares it.
            var channel = kind == ComponentKind.YtDlp ? Channel() : null;
            UpdateManifest(m =>
            {
                // The old entry moves to the ".previous" key with its path rebased to match the
                // moved folder; with no old entry the ".previous" key is left as it was.
                if (keepPrevious && m.TryGetValue(source.Folder, out var old))
                    m[source.Folder + PreviousSuffix] = Rebase(old, source.Folder, source.Folder + PreviousSuffix);
                m[source.Folder] = new InstalledComponent
                {
                    Path = Path.Combine(source.Folder, relative),
                    Version = version,
                    Channel = channel,
                    Sha256 = expected.ToLowerInvariant(),
                };
            });
            Log.Info($"{name} {version} was installed" + (channel is null ? "" : $" from the {channel} channel"));
        }
        finally
        {
            // Removal failure is only logged, so it neither hides an install error nor fails a
            // finished install.
            try { Directory.Delete(staging, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Could not remove a component staging folder", ex); }
        }
        // Status is read back from disk, so the returned version is the one now recorded; "" when
        // none.
        var status = GetStatus(kind);
        StatusChanged?.Invoke(status);
        // FFprobe arrives in FFmpeg's download, so its status changes too.
        if (kind == ComponentKind.Ffmpeg) StatusChanged?.Invoke(GetStatus(ComponentKind.FfProbe));
        return status.Version ?? "";
    }

    /// <summary>The SHA-256 the checksum list gives for the source's file.</summary>
    private async Task<string> ReadChecksumAsync(ComponentCatalog.Source source, CancellationToken ct)
    {
        // SendAsync has already thrown for any non-success status.
        using var response = await SendAsync(new Uri(_base, source.SumsPath), ct).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var text = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, MaxSumsBytes));
        return ChecksumFor(text, source.FileName)
            ?? throw new DownloadException(DownloadErrorKind.Verification, $"The checksum list does not name {source.FileName}.", null);
    }

    /// <summary>
    /// Finds a file's hash in a checksum list: the "HASH  name" line for it (sha256sum's format, a leading
    /// "*" allowed), or the only hash when the list holds just one (a per-file ".sha256sum").
    /// </summary>
    internal static string? ChecksumFor(string sums, string fileName)
    {
        // Example: the line "<64 hex>  *ffmpeg.zip" yields the hash, leaves "*ffmpeg.zip", drops
        // the "*" and matches "ffmpeg.zip"; the first line naming the file wins.
        var hashes = new List<string>();
        foreach (var raw in sums.Split('\n'))
        {
            var line = raw.Trim();
            var match = HashPattern().Match(line);
            if (!match.Success) continue;
            hashes.Add(match.Value);
            // Removing the hash and the binary-mode "*" leaves the name; Path.GetFileName lets
            // "./dir/name" match too.
            var rest = line.Replace(match.Value, "", StringComparison.Ordinal).Trim().TrimStart('*').Trim();
            if (string.Equals(Path.GetFileName(rest), fileName, StringComparison.OrdinalIgnoreCase)) return match.Value.ToLowerInvariant();
        }
        // With no line naming the file, a list whose hashes are all the same gives that hash; two
        // different hashes give null.
        return hashes.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? hashes[0].ToLowerInvariant() : null;
    }

    private async Task DownloadAsync(Uri url, string file, IProgress<ComponentProgress>? progress, CancellationToken ct)
    {
        using var response = await SendAsync(url, ct).ConfigureAwait(false);
        // -1 when the server sends no Content-Length.
        var total = response.Content.Headers.ContentLength ?? -1;
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buffer = new byte[81920];
        long received = 0;
        var reported = Stopwatch.StartNew();
        progress?.Report(new ComponentProgress { Stage = "download", Received = 0, Total = total });
        int read;
        try
        {
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // Progress is reported at most once per 100 ms, not per 80 KiB read.
                if (reported.ElapsedMilliseconds >= 100)
                {
                    progress?.Report(new ComponentProgress { Stage = "download", Received = received, Total = total });
                    reported.Restart();
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException { InnerException: System.Net.Sockets.SocketException })
        {
            throw Failure(ex);
        }
        // With no known length the final report sets Total to the bytes received, so progress ends
        // full.
        progress?.Report(new ComponentProgress { Stage = "download", Received = received, Total = total > 0 ? total : received });
        // A stream that ends short of its declared length, e.g. 1000 of 2000 bytes, is a Network
        // error.
        if (total > 0 && received != total)
            throw new DownloadException(DownloadErrorKind.Network, $"The download ended after {received} of {total} bytes.", null);
    }

    private async Task<HttpResponseMessage> SendAsync(Uri url, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so DownloadAsync streams the body
            // instead of buffering it.
            response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw Failure(ex);
        }
        if (response.IsSuccessStatusCode) return response;
        var status = (int)response.StatusCode;
        response.Dispose();
        // E.g. 404 is NotFound, 403 Forbidden, 503 ServerError, 429 plain Http.
        var kind = response.StatusCode switch
        {
            HttpStatusCode.NotFound => DownloadErrorKind.NotFound,
            HttpStatusCode.Forbidden => DownloadErrorKind.Forbidden,
            _ when status >= 500 => DownloadErrorKind.ServerError,
            _ => DownloadErrorKind.Http,
        };
        // GetLeftPart drops any query string from the message.
        throw new DownloadException(kind, $"The server answered HTTP {status} for {url.GetLeftPart(UriPartial.Path)}.", status);
    }

    /// <summary>
    /// Returned rather than thrown so each catch site can write "throw Failure(ex)".
    /// </summary>
    private static DownloadException Failure(Exception ex)
    {
        Log.Warn("A component download failed", ex);
        return new DownloadException(ex is TaskCanceledException ? DownloadErrorKind.Timeout : DownloadErrorKind.Connect,
            "The component could not be downloaded: " + ex.Message, null);
    }

    /// <summary>Runs the program for its version: the proof that the download works on this machine. Null when it does not run.</summary>
    private static async Task<string?> ReadVersionAsync(ComponentKind kind, string exe, CancellationToken ct)
    {
        var start = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // FFmpeg takes the single-dash "-version"; the others "--version".
        start.ArgumentList.Add(kind == ComponentKind.Ffmpeg ? "-version" : "--version");
        try
        {
            using var process = Process.Start(start);
            if (process is null) return null;
            // Caps the run at 60 seconds while still honouring the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            // Standard error is drained so a chatty program cannot block on a full pipe.
            _ = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole tree is killed on timeout or cancel; the OperationCanceledException is
                // rethrown and not caught below, so a timeout surfaces as cancellation, not null.
                process.Kill(entireProcessTree: true);
                throw;
            }
            // Only the first non-empty line of standard output is read.
            var first = (await output.ConfigureAwait(false)).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            if (process.ExitCode != 0 || first is null) return null;
            var words = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return kind switch
            {
                ComponentKind.Ffmpeg when words.Length >= 3 => words[2],
                ComponentKind.Deno when words.Length >= 2 => words[1],
                _ => first,
            };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException && !ct.IsCancellationRequested)
        {
            Log.Warn($"Could not run {exe}", ex);
            return null;
        }
    }

    /// <summary>
    /// Anything but "stable", in any case, including null, means nightly.
    /// </summary>
    private string Channel() =>
        string.Equals(_settings.Current.Media.YtDlpChannel, "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "nightly";

    private SemaphoreSlim Lock(string folder)
    {
        lock (_locks)
        {
            // Made under the dictionary's monitor so two callers asking for the same folder get
            // the same semaphore.
            if (!_locks.TryGetValue(folder, out var gate)) _locks[folder] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    /// <summary>
    /// Manifest paths are relative to the components folder.
    /// </summary>
    private string FullPath(string relative) => Path.GetFullPath(Path.Combine(_paths.ComponentsDir, relative));

    private static string? FindExecutable(string folder, string exe, bool recursive = true)
    {
        try
        {
            // A folder that cannot be searched is logged and treated like one without the
            // executable.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, exe, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).FirstOrDefault()
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not look for {exe} in {folder}", ex);
            return null;
        }
    }

    /// <summary>
    /// Ordinal prefix swap: "yt-dlp/yt-dlp.exe" from "yt-dlp" to "yt-dlp.previous" gives
    /// "yt-dlp.previous/yt-dlp.exe"; other paths stay unchanged.
    /// </summary>
    private static InstalledComponent Rebase(InstalledComponent entry, string from, string to) => new()
    {
        Path = entry.Path.StartsWith(from, StringComparison.Ordinal) ? to + entry.Path[from.Length..] : entry.Path,
        Version = entry.Version,
        Channel = entry.Channel,
        Sha256 = entry.Sha256,
    };

    private static void SetOrRemove(Dictionary<string, InstalledComponent> manifest, string key, InstalledComponent? value)
    {
        if (value is null) manifest.Remove(key);
        else manifest[key] = value;
    }

    private Dictionary<string, InstalledComponent> ReadManifest()
    {
        var file = Path.Combine(_paths.ComponentsDir, ManifestName);
        lock (_manifestGate)
        {
            // An absent manifest reads as empty; the monitor is reentrant, so UpdateManifest can
            // call this while holding it.
            return JsonStore.Load<Dictionary<string, InstalledComponent>>(file) ?? [];
        }
    }

    private void UpdateManifest(Action<Dictionary<string, InstalledComponent>> change)
    {
        // Read, change and write happen under one lock, so two installs in this instance cannot
        // overwrite each other's entries.
        lock (_manifestGate)
        {
            var manifest = ReadManifest();
            change(manifest);
            JsonStore.Save(Path.Combine(_paths.ComponentsDir, ManifestName), manifest);
        }
    }

    /// <summary>One installed component as recorded: its executable (relative to the components folder), version, channel and the checksum it was verified against.</summary>
    private sealed class InstalledComponent
    {
        public string Path { get; set; } = "";
        public string? Version { get; set; }
        public string? Channel { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// The word boundaries reject hex runs longer than 64 characters, such as SHA-512 hashes,
    /// instead of taking their first 64.
    /// </summary>
    [GeneratedRegex("\\b[0-9A-Fa-f]{64}\\b")]
    private static partial Regex HashPattern();
}
