/*
 * Checks for, fetches and prepares PELBEZO updates from a small JSON manifest. FetchManifestAsync
 * downloads the manifest into a uniquely named file in the download directory under its own
 * timeout, rejects it if oversized, hands the text to UpdateManifest.Parse and deletes the file
 * whatever the outcome. The parsed manifest is compared with CurrentVersion through IsNewerThan
 * and IsRequiredFor, and MatchesAsync checks an installer file against its size and hash. Launch
 * passes the fixed installer arguments to an IInstallerLauncher; InstallerLauncher first tries a
 * script that runs once the process has exited, and otherwise starts Setup directly or through the
 * afterRelease callback. RemoveStaleInstallers clears old Setup files from the same directory.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>The version and where to get it (manifest <c>url</c> + <c>sha256</c>).</summary>
internal sealed class UpdateManifest
{
    /// <summary>Refuse manifests above this — the file is a few hundred bytes; a bigger one is junk or a probe.</summary>
    public const int MaxBytes = 256 * 1024;

    public required AppVersion Version { get; init; }
    public required Uri Url { get; init; }
    /// <summary>Lower-case hex SHA-256 of the installer.</summary>
    public required string Sha256 { get; init; }
    public long? Size { get; init; }
    /// <summary>Release notes by language tag (<c>en-GB</c>). Empty = no notes, not failure.</summary>
    public IReadOnlyDictionary<string, string> Notes { get; init; } = new Dictionary<string, string>();
    public AppVersion? MinVersion { get; init; }

    /// <summary>
    /// Strictly greater, so a manifest for the running version is not an update.
    /// </summary>
    public bool IsNewerThan(AppVersion current) => Version > current;
    /// <summary>
    /// Only a manifest with minVersion can make an update required: with min 2.0, current 1.9 is
    /// required and current 2.0 is not.
    /// </summary>
    public bool IsRequiredFor(AppVersion current) => MinVersion is { } min && current < min;

    /// <summary>Exact tag, else its language (<c>fr-CA</c> → <c>fr</c>), else English, else whatever there is.</summary>
    public string? NotesFor(string language)
    {
        // Returns null rather than throwing, so callers can simply show no notes.
        if (Notes.Count == 0)
            return null;
        if (Notes.TryGetValue(language, out var exact))
            return exact;
        // dash > 0 skips tags that begin with '-'; for "fr-CA" dash is 2, so "fr" is tried next.
        // When Notes comes from Parse, keys match case-insensitively.
        var dash = language.IndexOf('-');
        if (dash > 0 && Notes.TryGetValue(language[..dash], out var neutral))
            return neutral;
        // Any note is better than none, so a manifest without English still shows one.
        return Notes.TryGetValue("en", out var english) ? english : Notes.Values.First();
    }

    public static UpdateManifest Parse(string json)
    {
        JsonObject root;
        try
        {
            // Trailing commas and comments are tolerated. A root that is an array or number throws
            // an UpdateException, which the JsonException filter below lets through unchanged.
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            }) as JsonObject ?? throw Invalid("the manifest is not a JSON object");
        }
        catch (JsonException ex)
        {
            // Wraps parser errors so callers only ever see UpdateException.
            throw new UpdateException(UpdateFailure.InvalidManifest, "The update manifest is not valid JSON.", ex);
        }

        if (!AppVersion.TryParse(Str(root, "version"), out var version))
            throw Invalid("\"version\" is missing or not a version");

        // Requires an absolute https address with a host; http or relative URLs are rejected.
        if (!Uri.TryCreate(Str(root, "url"), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(url.Host))
            throw Invalid("\"url\" must be an https address");

        // A missing hash becomes "" and fails the length check; upper-case hex is accepted and
        // stored lower-case.
        var hash = (Str(root, "sha256") ?? "").ToLowerInvariant();
        if (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit))
            throw Invalid("\"sha256\" must be 64 hex digits");

        long? size = null;
        // An absent or JSON-null size leaves size null, which turns off the size check in
        // MatchesAsync.
        if (root["size"] is JsonValue sizeValue)
        {
            // An integer is taken as is; a value that fits no long, such as 1234.7, is read as
            // double and truncated to 1234. Zero, negative and string values throw.
            if (sizeValue.TryGetValue<long>(out var exact) && exact > 0)
                size = exact;
            else if (sizeValue.TryGetValue<double>(out var approx) && approx > 0 && approx < long.MaxValue)
                size = (long)approx;
            else
                throw Invalid("\"size\" must be a positive number");
        }

        AppVersion? minVersion = null;
        // Str yields null for missing or blank values, so minVersion is optional, but a present,
        // unparsable one throws.
        if (Str(root, "minVersion") is { } min)
        {
            if (!AppVersion.TryParse(min, out var parsedMin))
                throw Invalid("\"minVersion\" is not a version");
            minVersion = parsedMin;
        }

        var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root["notes"] is JsonObject notesObj)
            foreach (var (key, node) in notesObj)
                if (node is JsonValue v && v.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                    notes[key] = text.Trim().Length > 8_000 ? text.Trim()[..8_000] : text.Trim();

        return new UpdateManifest { Version = version, Url = url, Sha256 = hash, Size = size, Notes = notes, MinVersion = minVersion };
    }

    /// <summary>
    /// Non-string values such as numbers count as missing; returned strings are trimmed.
    /// </summary>
    private static string? Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    private static UpdateException Invalid(string why) =>
        new(UpdateFailure.InvalidManifest, $"The update manifest is invalid: {why}.");
}

/// <summary>What the UI shows while an installer comes down.</summary>
internal readonly record struct UpdateProgress(long Received, long Total, double BytesPerSecond);

/// <summary><see cref="IInstallerLauncher"/> for the real thing.</summary>
internal sealed class InstallerLauncher(int processId, Action<Action>? afterRelease = null, Func<string, bool>? runScript = null) : IInstallerLauncher
{
    public bool Launch(string installer, string arguments, string relaunch)
    {
        // The script gets the process id, the installer, the arguments split on spaces and the
        // relaunch path; if it runs, nothing else is done.
        if ((runScript ?? AfterExit.Run)(AfterExit.Script(processId, installer, arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries), relaunch)))
            return true;

        Log.Warn("PowerShell is unavailable; Setup starts once PELBEZO has closed (PELBEZO will not restart by itself)");

        // From here Setup is started without the script, so the installer file must exist locally.
        if (!File.Exists(installer))
        {
            Log.Error($"The installer is missing: {Path.GetFileName(installer)}");
            return false;
        }

        // Without afterRelease, Setup starts at once while the app is still running.
        if (afterRelease is null)
            return StartSetup(installer, arguments);

        // The callback decides when Setup starts, so true here does not mean Setup has started.
        afterRelease(() => StartSetup(installer, arguments));
        return true;
    }

    private static bool StartSetup(string installer, string arguments)
    {
        try
        {
            // Disposing only releases the Process handle; Setup keeps running.
            using var setup = Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = true });
            Log.Info("Setup started");
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Only start failures are caught; other exceptions propagate to the caller.
            Log.Error("Starting Setup failed", ex);
            return false;
        }
    }
}

/// <summary>Keeps PELBEZO up to date against a static manifest.</summary>
internal sealed partial class Updater : IUpdateSource
{
    /// <summary>The manifest is a few hundred bytes: twenty seconds is already rare weather for it.</summary>
    public static readonly TimeSpan DefaultManifestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The fixed command line every Launch call passes to the launcher.
    /// </summary>
    public const string InstallerArguments = "/SILENT /CURRENTUSER /CLOSEAPPLICATIONS";

    private readonly IHttpEngine _engine;
    private readonly Uri _manifestUrl;
    private readonly string _downloadDir;
    private readonly IInstallerLauncher _launcher;
    private readonly TimeSpan _manifestTimeout;

    public Updater(
        IHttpEngine engine,
        Uri manifestUrl,
        string currentVersion,
        string downloadDir,
        IInstallerLauncher launcher,
        TimeSpan? manifestTimeout = null)
    {
        _engine = engine;
        _manifestUrl = manifestUrl;
        _downloadDir = downloadDir;
        _launcher = launcher;
        _manifestTimeout = manifestTimeout ?? DefaultManifestTimeout;
        CurrentVersion = AppVersion.TryParse(currentVersion, out var v) ? v : new AppVersion(0, 0, 0, 0, null);
    }

    public AppVersion CurrentVersion { get; }

    public async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_downloadDir);
        // A fresh GUID per call keeps concurrent fetches from sharing a file.
        var file = Path.Combine(_downloadDir, $"latest-{Guid.NewGuid():N}.json");
        /* Own timer linked to ct: only the timer running out becomes a network error; a user cancel stays an
           OperationCanceledException. */
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_manifestTimeout);

        try
        {
            try
            {
                // The manifest is tiny: one connection, no preallocation and no progress
                // reporting.
                await DownloadAsync(_manifestUrl, file, connections: 1, preallocate: false, progress: null, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter tells the timer from the caller: if ct itself was cancelled, the
                // OperationCanceledException is rethrown untouched.
                throw new UpdateException(UpdateFailure.Network, $"The update server did not answer within {_manifestTimeout.TotalSeconds:0} s.");
            }

            // Size is checked on disk before the file is read into memory.
            if (new FileInfo(file).Length > UpdateManifest.MaxBytes)
                throw new UpdateException(UpdateFailure.InvalidManifest, "The update manifest is too large.");
            // Reading is bound to ct only, not to the manifest timer.
            return UpdateManifest.Parse(await File.ReadAllTextAsync(file, Encoding.UTF8, ct).ConfigureAwait(false));
        }
        finally
        {
            // Runs on success, failure and cancel; TryDelete only logs IO errors, so cleanup never
            // replaces the real exception.
            TryDelete(file);
        }
    }

    public bool Launch(string installer, string relaunchExe) => _launcher.Launch(installer, InstallerArguments, relaunchExe);

    public void RemoveStaleInstallers(AppVersion? keep)
    {
        if (!Directory.Exists(_downloadDir))
            return;
        /* Only the one not installed yet and its half-finished copy are kept. */
        var keepFiles = keep is { } v ? new[] { $"PELBEZO-Setup-{v}.exe", $"PELBEZO-Setup-{v}.exe.blbolpart" } : Array.Empty<string>();
        // With keep 2.1.0, PELBEZO-Setup-2.1.0.exe and its .blbolpart survive; a null keep deletes
        // every match. Names are compared case-sensitively.
        foreach (var file in Directory.EnumerateFiles(_downloadDir, "PELBEZO-Setup-*"))
            if (!keepFiles.Contains(Path.GetFileName(file)))
                TryDelete(file);
    }

    private static async Task<bool> MatchesAsync(string file, UpdateManifest manifest, CancellationToken ct)
    {
        // The cheap length check comes first, so a wrong-size file is never hashed.
        if (manifest.Size is { } expected && new FileInfo(file).Length != expected)
            return false;
        // The expected value carries a "sha256:" prefix in front of the manifest's lower-case hex.
        return await Checksum.VerifyAsync(file, "sha256:" + manifest.Sha256, null, ct).ConfigureAwait(false);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug($"Could not delete {Path.GetFileName(path)}: {ex.Message}");
        }
    }
}
