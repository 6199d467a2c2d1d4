using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;

namespace Pelbezo.Core.Downloads;

/// <summary>
/// The download list and what can be done with it. Every event is raised off the caller's thread, one at a time and
/// in order, after the change it reports; handlers that touch the UI marshal to it themselves.
/// </summary>
public interface IDownloadManager
{
    /// <summary>A copy of the list as it is now.</summary>
    IReadOnlyList<DownloadItem> Items { get; }

    DownloadItem? Find(Guid id);

    /// <summary>Reads the saved list; downloads that were running when PELBEZO last stopped come back paused.</summary>
    Task LoadAsync(CancellationToken ct = default);

    /// <summary>Writes the list now (it is also written a moment after each change).</summary>
    Task FlushAsync();

    Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct);

    /// <summary>Adds a download; its name is made free in its folder unless <paramref name="overwrite"/>. Throws
    /// ArgumentException for an address or folder that cannot be used, ObjectDisposedException once closing.</summary>
    DownloadItem Add(NewDownloadRequest request, bool start, bool overwrite = false);

    /// <summary>Lists a file another program has already downloaded (its address, folder, name and size) as Completed;
    /// null when the same address and file are listed already or the file no longer exists. Throws ArgumentException
    /// for an address that is not a web address.</summary>
    DownloadItem? AddCompleted(NewDownloadRequest finished);

    /// <summary>Starts a download, or queues it while the settings' number of downloads is already running.</summary>
    void Start(Guid id);

    void Pause(Guid id);

    /// <summary>Takes a download off the list, stopping it first. Its part file goes too; the finished file only
    /// with <paramref name="deleteFiles"/>.</summary>
    void Remove(Guid id, bool deleteFiles);

    void StartAll();

    void PauseAll();

    void RemoveCompleted();

    /// <summary>Downloads the file again from the start.</summary>
    void Redownload(Guid id);

    void MoveToQueue(Guid id, string? queueId);

    void Reorder(Guid id, int newQueueOrder);

    /// <summary>Renames the download and its file on disk; false for a running download or a name already taken.</summary>
    bool Rename(Guid id, string newFileName);

    /// <summary>Points the download at another folder (the caller has moved its files); false while it runs.</summary>
    bool SetSaveDirectory(Guid id, string directory);

    /// <summary>Bytes per second, 0 for none; a running download takes it at once.</summary>
    void SetSpeedLimit(Guid id, long bytesPerSecond);

    /// <summary>0 uses the settings' default; a running download adds or drops connections to match.</summary>
    void SetConnections(Guid id, int connections);

    /// <summary>A fresh address for the same file (an expired link); the download resumes from it.</summary>
    void UpdateAddress(Guid id, string newUrl, string? cookies = null, string? referrer = null);

    void UpdateDetails(Guid id, DownloadDetailsChange change);

    void SetMediaCookies(Guid id, string? cookiesFile);

    /// <summary>The key of the category the file's extension belongs to.</summary>
    string ResolveCategory(string fileName);

    /// <summary>The category's folder, or the downloads folder.</summary>
    string ResolveSaveDirectory(string categoryKey);

    /// <summary>Whether the name is taken in the folder: by a file, a part file, or another download in the list.</summary>
    bool TargetExists(string directory, string fileName);

    /// <summary>The name, or "name (2).ext" and so on: the first one not taken.</summary>
    string MakeUniqueFileName(string directory, string fileName);

    /// <summary>Bytes per second of all running downloads together.</summary>
    double TotalSpeed { get; }

    /// <summary>Downloads running now.</summary>
    int ActiveCount { get; }

    event Action<DownloadItem>? ItemAdded;
    event Action<DownloadItem>? ItemRemoved;
    event Action<DownloadItem>? ItemChanged;
    event Action<DownloadItem>? ItemCompleted;
    event Action<DownloadItem>? ItemFailed;

    /// <summary>The last running download ended and none waits for a slot.</summary>
    event Action? AllIdle;
}
