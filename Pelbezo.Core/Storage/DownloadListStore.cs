using System.Text.Json;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Storage;

/// <summary>
/// Where the download list lives: downloads.json in the data folder, the rows with their segments and media state,
/// through <see cref="JsonStore"/>. The download manager loads it once at start and flushes it when asked.
/// </summary>
public sealed class DownloadListStore
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public DownloadListStore(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        FilePath = paths.DownloadsFile;
    }

    public string FilePath { get; }

    /// <summary>
    /// Reads the list; empty on the first run. A file that cannot be parsed is renamed aside (downloads.json.bad-…)
    /// rather than overwritten by the next flush, so the user's list can still be recovered by hand.
    /// </summary>
    public List<DownloadItem> Load()
    {
        if (!File.Exists(FilePath))
            return [];
        try
        {
            List<DownloadItem>? items;
            using (FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                items = JsonSerializer.Deserialize<List<DownloadItem>>(stream, JsonStore.Options);
            items ??= [];
            items.RemoveAll(i => i is null || string.IsNullOrEmpty(i.Url));
            foreach (DownloadItem item in items)
                item.Transfer ??= new TransferState();
            return items;
        }
        catch (JsonException ex)
        {
            string aside = FilePath + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            Log.Warn("The download list could not be read; it was kept as " + aside, ex);
            try
            {
                File.Move(FilePath, aside, overwrite: true);
            }
            catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException)
            {
                Log.Warn("The unreadable download list could not be moved aside", moveEx);
            }
            return [];
        }
    }

    /// <summary>Writes the list atomically, off the caller's thread; flushes queue one after another. Rows change on
    /// engine threads while this runs, so a copy that meets a collection being changed is retried. Throws IOException
    /// or UnauthorizedAccessException when the folder cannot be written.</summary>
    public async Task SaveAsync(IEnumerable<DownloadItem> items, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() => Write(items), ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private void Write(IEnumerable<DownloadItem> items)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                JsonStore.Save(FilePath, items.ToList());
                return;
            }
            catch (InvalidOperationException) when (attempt < 4)
            {
                Thread.Yield();
            }
        }
    }
}
