using System.Net.Http;
using System.Windows;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>The application's live download service. All the engine wiring lives here
/// so that the rest of the UI depends only on the service and not on how it is built.</summary>
public interface IDownloadsServices
{
    AppSettings Settings { get; }

    /// <summary>Saves <see cref="Settings"/>. Callers edit the object the way a dialog's
    /// <c>DataContext</c> is edited and then call this; re-reading from disk would mean
    /// rebuilding every dialog after every change they make.</summary>
    void SaveSettings();
    IReadOnlyList<QueueDefinition> Queues { get; }
    IReadOnlyList<DownloadItem> Items { get; }
    DownloadItem? Find(Guid id);

    Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct);
    string ResolveCategory(string fileName);
    string ResolveSaveDirectory(string categoryKey);
    bool TargetExists(string directory, string fileName);
    string MakeUniqueFileName(string directory, string fileName);

    void Start(Guid id);
    void Pause(Guid id);
    void SetSpeedLimit(Guid id, long bytesPerSecond);
    void SetConnections(Guid id, int connections);

    void UpdateAddress(Guid id, string newUrl, string? cookies, string? referrer);
    bool Rename(Guid id, string newFileName);

    /// <summary>
    /// Applies every change made in the Properties dialog in one step — Options for a download
    /// that is already on disk and in progress.
    /// </summary>
    void UpdateDetails(Guid id, DownloadDetailsChange change);
    bool SetSaveDirectory(Guid id, string directory);

    /// <summary>
    /// Attaches a cookies file to a download so the media pipeline authenticates the same way
    /// the picker does — used when a download is taken over from the browser extension.
    /// </summary>
    void SetMediaCookies(Guid id, string cookiesFile);

    event Action<DownloadItem>? ItemChanged;
    event Action<DownloadItem>? ItemCompleted;
    event Action<DownloadItem>? ItemRemoved;

    /// <summary>Adds downloads to the manager, optionally filing them into a queue and
    /// starting them. Returns how many were added.</summary>
    Task<int> AddManyAsync(IReadOnlyList<NewDownloadRequest> requests, Window? owner, string queueId, bool start);

    /// <summary>
    /// Resolves when the extension sends the next download, or with null once the wait has
    /// gone on long enough to look abandoned.
    /// </summary>
    Task<NewDownloadRequest?> WaitForBrowserDownloadAsync(Func<NewDownloadRequest, bool> match, CancellationToken ct);

    /// <summary>Cookies for <paramref name="url"/>, read through the helper.</summary>
    Task<IReadOnlyList<NetscapeCookie>> GetBrowserCookiesAsync(string url, CancellationToken ct);

    /// <summary>Writes cookies to the per-user temporary directory and returns the path.</summary>
    string WriteCookiesFile(IReadOnlyList<NetscapeCookie> cookies);

    /// <summary>Removes a cookies file written by <see cref="WriteCookiesFile"/>.</summary>
    void DeleteCookiesFile(string path);

    string GetFileTypeName(string fileName, string uiLanguage);
    string? GetClipboardText();
    void SetClipboardText(string text);
    void OpenFile(string path);
    void OpenWith(string path);
    void ShowInFolder(string path);
    void OpenUrl(string url);

    bool FileExists(string path);
    bool DirectoryExists(string path);

    Task MoveFileAsync(string source, string destination, CancellationToken ct);

    /// <summary>
    /// Digest of the named file (<c>MD5</c>, <c>SHA1</c>, <c>SHA256</c> or <c>SHA512</c>),
    /// as lower case hex.
    /// </summary>
    Task<string> ComputeChecksumAsync(
        string path, string algorithm, IProgress<double>? progress, CancellationToken ct);

    /// <summary>Compares the file's digest against <paramref name="expected"/>.</summary>
    Task<bool> VerifyChecksumAsync(
        string path, string expected, IProgress<double>? progress, CancellationToken ct);

    /// <summary>Whether hibernation is available on this machine.</summary>
    bool CanHibernate { get; }
    Task PerformPowerActionAsync(CompletionAction action, bool force);
}
