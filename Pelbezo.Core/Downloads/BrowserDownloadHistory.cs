using Microsoft.Data.Sqlite;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Downloads;

/// <summary>
/// The import from other programs: reads the finished downloads the browsers of the current user keep in their
/// profiles (Chrome and Edge in each profile's <c>History</c>, Firefox in <c>places.sqlite</c>) and lists them as
/// completed downloads. Run once when the user asks, off the UI thread; each database is copied first because the
/// browser holds it open, and at most <see cref="MaxRecords"/> records are read in all, newest first.
/// </summary>
/// <param name="roots">Folders whose subfolders are browser profiles; null for the real per-user ones.</param>
public sealed class BrowserDownloadHistory(IReadOnlyList<string>? roots = null)
{
    /// <summary>How many finished-download records one import reads at most.</summary>
    public const int MaxRecords = 2000;

    private const string ChromiumFile = "History";
    private const string FirefoxFile = "places.sqlite";

    /// <summary>State 1 is complete; the last address of the redirect chain is the one that served the file.</summary>
    private const string ChromiumQuery = """
        SELECT url, target_path, total_bytes, COALESCE(NULLIF(referrer, ''), NULLIF(tab_url, '')) FROM (
            SELECT (SELECT c.url FROM downloads_url_chains c WHERE c.id = d.id ORDER BY c.chain_index DESC LIMIT 1) AS url,
                d.target_path, d.total_bytes, d.referrer, d.tab_url, d.end_time
            FROM downloads d WHERE d.state = 1)
        WHERE url LIKE 'http://%' OR url LIKE 'https://%' OR url LIKE 'ftp://%'
        ORDER BY end_time DESC LIMIT $max
        """;

    /// <summary>The file and its state live in two annotations of the address's place; state 1 is finished. The CASE
    /// keeps json_extract off the other annotations, which the planner may reach before the name filter.</summary>
    private const string FirefoxQuery = """
        SELECT p.url, f.content, json_extract(m.content, '$.fileSize'), NULL
        FROM moz_annos f
        JOIN moz_anno_attributes fa ON fa.id = f.anno_attribute_id AND fa.name = 'downloads/destinationFileURI'
        JOIN moz_annos m ON m.place_id = f.place_id
        JOIN moz_anno_attributes ma ON ma.id = m.anno_attribute_id AND ma.name = 'downloads/metaData'
        JOIN moz_places p ON p.id = f.place_id
        WHERE CASE WHEN json_valid(m.content) THEN json_extract(m.content, '$.state') END = 1
            AND (p.url LIKE 'http://%' OR p.url LIKE 'https://%' OR p.url LIKE 'ftp://%')
        ORDER BY f.dateAdded DESC LIMIT $max
        """;

    private readonly IReadOnlyList<string> _roots = roots ?? DefaultRoots();

    /// <summary>Chrome's and Edge's profile folders, then Firefox's.</summary>
    private static string[] DefaultRoots()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return
        [
            Path.Combine(local, "Google", "Chrome", "User Data"),
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
            Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"),
        ];
    }

    /// <summary>Reads every profile's finished downloads and hands each to <paramref name="downloads"/>: those it
    /// takes count as imported, the rest (already listed, or the file is gone) as skipped.</summary>
    public ExternalDownloadImportResult Import(IDownloadManager downloads, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(downloads);
        int imported = 0, skipped = 0;
        foreach (NewDownloadRequest finished in ReadFinished(ct))
        {
            ct.ThrowIfCancellationRequested();
            if (downloads.AddCompleted(finished) is null)
                skipped++;
            else
                imported++;
        }
        Log.Info($"Browser downloads imported: {imported}, skipped: {skipped}");
        return new ExternalDownloadImportResult { Imported = imported, Skipped = skipped };
    }

    private List<NewDownloadRequest> ReadFinished(CancellationToken ct)
    {
        var found = new List<NewDownloadRequest>();
        foreach (string root in _roots.Where(Directory.Exists))
        {
            foreach (string profile in Directory.EnumerateDirectories(root))
            {
                ct.ThrowIfCancellationRequested();
                int room = MaxRecords - found.Count;
                if (room <= 0)
                    return found;
                if (File.Exists(Path.Combine(profile, ChromiumFile)))
                    Read(Path.Combine(profile, ChromiumFile), ChromiumQuery, room, path => path, found);
                else if (File.Exists(Path.Combine(profile, FirefoxFile)))
                    Read(Path.Combine(profile, FirefoxFile), FirefoxQuery, room, path => new Uri(path).LocalPath, found);
            }
        }
        return found;
    }

    /// <summary>Reads a copy of one database: each row is the address, the file (as <paramref name="toPath"/> turns
    /// it into a path), its size and the page it came from. A database that cannot be read is passed over.</summary>
    private static void Read(string database, string query, int max, Func<string, string> toPath, List<NewDownloadRequest> found)
    {
        string copy = Path.Combine(Path.GetTempPath(), "pelbezo-import-" + Guid.NewGuid().ToString("N") + ".sqlite");
        try
        {
            File.Copy(database, copy);
            // Recent changes may still sit in the write-ahead log beside it.
            if (File.Exists(database + "-wal"))
                File.Copy(database + "-wal", copy + "-wal");
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString());
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.Parameters.AddWithValue("$max", max);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(1) || reader.GetString(1) is not { Length: > 0 } stored)
                    continue;
                string path = toPath(stored);
                found.Add(new NewDownloadRequest
                {
                    Url = reader.GetString(0),
                    FileName = Path.GetFileName(path),
                    SaveDirectory = Path.GetDirectoryName(path),
                    KnownSize = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    Referrer = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Source = "browser import",
                });
            }
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or UriFormatException)
        {
            Log.Warn("The browser's download records in " + database + " could not be read", ex);
        }
        finally
        {
            foreach (string file in new[] { copy, copy + "-wal", copy + "-shm" })
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warn("A copy of a browser's download records could not be deleted", ex);
                }
            }
        }
    }
}
