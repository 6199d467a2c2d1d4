/*
 * Builds small copies of a Chrome History database and a Firefox places.sqlite under a browsers
 * folder in the test's data folder. It then runs BrowserDownloadHistory on that folder twice and
 * checks what lands in the download list. Each database describes the same three files from
 * MakeFiles: a finished one on disk, a finished one that is missing, and an unfinished one. Only
 * the first may be imported, and the second run must add nothing because that file is already
 * listed.
 */
using Microsoft.Data.Sqlite;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;

namespace Pelbezo.Tests.Downloads;

/// <summary>The import from other programs: a browser profile's finished downloads come into the list once, as
/// Completed; a missing file and a download still under way do not.</summary>
public sealed class ExternalImportTests : DownloadTestBase
{
    private string Browsers => Path.Combine(DataDir, "browsers");

    [Fact]
    public void Chrome_history_brings_in_its_finished_downloads_once()
    {
        string[] files = MakeFiles();
        // State 1 marks a finished row and 0 one still under way. Download 1 has a two-step
        // address chain, and the import is expected to take the last step; with referrer empty,
        // tab_url is expected as the referrer.
        Database(Path.Combine(Browsers, "Default", "History"), $"""
            CREATE TABLE downloads (id INTEGER PRIMARY KEY, guid VARCHAR, current_path LONGVARCHAR, target_path LONGVARCHAR,
                start_time INTEGER, received_bytes INTEGER, total_bytes INTEGER, state INTEGER, end_time INTEGER,
                referrer VARCHAR, site_url VARCHAR, tab_url VARCHAR, mime_type VARCHAR);
            CREATE TABLE downloads_url_chains (id INTEGER NOT NULL, chain_index INTEGER NOT NULL, url LONGVARCHAR NOT NULL,
                PRIMARY KEY (id, chain_index));
            INSERT INTO downloads (id, target_path, total_bytes, state, end_time, referrer, tab_url) VALUES
                (1, '{files[0]}', 5, 1, 13300000000000000, '', 'https://example.com/page'),
                (2, '{files[1]}', 9, 1, 13300000000000001, '', ''),
                (3, '{files[2]}', 0, 0, 0, '', '');
            INSERT INTO downloads_url_chains VALUES (1, 0, 'https://example.com/get?id=1'), (1, 1, 'https://cdn.example.com/a.zip'),
                (2, 0, 'https://example.com/b.zip'), (3, 0, 'https://example.com/c.zip');
            """);

        DownloadItem item = ImportTwice(files[0], "https://cdn.example.com/a.zip");
        Assert.Equal("https://example.com/page", item.Referrer);
    }

    [Fact]
    public void Firefox_places_brings_in_its_finished_downloads_once()
    {
        string[] files = MakeFiles();
        // Builds the downloads/metaData JSON for each place, where state 1 is finished and 0 is
        // not; the $$ raw string keeps the JSON braces literal, and fileSize 5 matches the five
        // bytes written to a.zip.
        string Meta(int state) => $$"""{"state":{{state}},"deleted":false,"endTime":1700000000000,"fileSize":5}""";
        Database(Path.Combine(Browsers, "abcd.default-release", "places.sqlite"), $"""
            CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url LONGVARCHAR, title LONGVARCHAR);
            CREATE TABLE moz_anno_attributes (id INTEGER PRIMARY KEY, name VARCHAR(32) UNIQUE NOT NULL);
            CREATE TABLE moz_annos (id INTEGER PRIMARY KEY, place_id INTEGER NOT NULL, anno_attribute_id INTEGER,
                content LONGVARCHAR, flags INTEGER DEFAULT 0, expiration INTEGER DEFAULT 0, type INTEGER DEFAULT 0,
                dateAdded INTEGER DEFAULT 0, lastModified INTEGER DEFAULT 0);
            INSERT INTO moz_places VALUES (1, 'https://example.com/a.zip', NULL), (2, 'https://example.com/b.zip', NULL),
                (3, 'https://example.com/c.zip', NULL);
            INSERT INTO moz_anno_attributes VALUES (1, 'downloads/destinationFileURI'), (2, 'downloads/metaData');
            INSERT INTO moz_annos (place_id, anno_attribute_id, content, dateAdded) VALUES
                (1, 1, '{new Uri(files[0]).AbsoluteUri}', 3), (1, 2, '{Meta(1)}', 3),
                (2, 1, '{new Uri(files[1]).AbsoluteUri}', 2), (2, 2, '{Meta(1)}', 2),
                (3, 1, '{new Uri(files[2]).AbsoluteUri}', 1), (3, 2, '{Meta(0)}', 1);
            """);

        ImportTwice(files[0], "https://example.com/a.zip");
    }

    /// <summary>A finished file that exists, one that is gone and one still being written (it exists too).</summary>
    private string[] MakeFiles()
    {
        // The folder name contains a space, so the paths and the file URIs built from them both
        // include one.
        string folder = Path.Combine(DataDir, "other program");
        Directory.CreateDirectory(folder);
        string[] files = [Path.Combine(folder, "a.zip"), Path.Combine(folder, "b.zip"), Path.Combine(folder, "c.zip")];
        File.WriteAllText(files[0], "12345");
        // c.zip exists but is unfinished, so a file's existence alone must not be enough to import
        // it.
        File.WriteAllText(files[2], "1");
        return files;
    }

    private static void Database(string path, string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling=False makes disposing the connection close the database file, so the importer
        // can open it and the data folder can be deleted afterwards.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>The first import lists the one finished file that exists; the second finds it listed already.</summary>
    private DownloadItem ImportTwice(string file, string url)
    {
        var history = new BrowserDownloadHistory([Browsers]);

        // Both runs use the same importer and the default cancellation token.
        ExternalDownloadImportResult first = history.Import(Core.Downloads, default);
        ExternalDownloadImportResult second = history.Import(Core.Downloads, default);

        // The skip count goes from 1 to 2 on the second run, because the already-listed file is
        // then skipped as well.
        Assert.Equal((1, 1), (first.Imported, first.Skipped));
        Assert.Equal((0, 2), (second.Imported, second.Skipped));
        DownloadItem item = Assert.Single(Core.Downloads.Items);
        // TotalBytes is 5 in both browsers: Chrome's total_bytes and Firefox's fileSize.
        Assert.Equal((DownloadStatus.Completed, url, file, 5L), (item.Status, item.Url, item.FullPath, item.TotalBytes));
        return item;
    }
}
