/*
 * Keeps downloads in a locked in-memory list and answers the download manager interface without
 * transferring any data, so screens can be shown and their commands checked. Most per-download
 * commands go through Change. Change first throws a pending FailNext, then records the command in
 * Operations, applies an edit that may refuse, and raises ItemChanged only when the edit was
 * applied. One lock guards both the list and the log, and events are raised after the lock is
 * released. Update lets a caller push any edit and fires ItemCompleted or ItemFailed when the
 * status moves into that state.
 */
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Main.Samples;

public sealed partial class InMemoryDownloadManager : IDownloadManager
{
    private readonly List<DownloadItem> _items;
    private readonly IReadOnlyList<Category> _categories;
    /// <summary>
    /// Guards both _items and Operations.
    /// </summary>
    private readonly object _gate = new();

    public InMemoryDownloadManager(IEnumerable<DownloadItem>? items = null, IReadOnlyList<Category>? categories = null)
    {
        _items = new List<DownloadItem>();
        Operations = new List<string>();
        // Copied with ToList, so later edits to the caller's list do not affect category lookups.
        _categories = (categories ?? Category.CreateDefaults("C:\\Downloads")).ToList();

        if (items is not null)
            _items.AddRange(items);
    }

    /// <summary>Every operation asked of the list, oldest first, as "Name argument".</summary>
    public List<string> Operations { get; }

    /// <summary>Thrown, once, by the next operation on a download: how a fixture shows a refused command.</summary>
    public Exception? FailNext { get; set; }

    public IReadOnlyList<DownloadItem> Items
    {
        get
        {
            // Returns a snapshot array, so StartAll, PauseAll and RemoveCompleted can call methods
            // that change the list while they loop.
            lock (_gate)
                return _items.ToArray();
        }
    }

    public event Action<DownloadItem>? ItemAdded;
    public event Action<DownloadItem>? ItemRemoved;
    public event Action<DownloadItem>? ItemChanged;
    public event Action<DownloadItem>? ItemCompleted;
    public event Action<DownloadItem>? ItemFailed;
    public event Action? AllIdle;

    public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task FlushAsync() => Task.CompletedTask;
    public DownloadItem? Find(Guid id) { lock (_gate) return _items.FirstOrDefault(i => i.Id == id); }
    /// <summary>
    /// Echoes the request back, with -1 meaning the size is unknown. new Uri throws
    /// UriFormatException for a relative or malformed address.
    /// </summary>
    public Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct)
        => Task.FromResult(new ProbeResult
        {
            FinalUrl = new Uri(request.Url),
            StatusCode = 200,
            TotalBytes = request.KnownSize ?? -1,
            FileName = request.FileName
        });

    public DownloadItem Add(NewDownloadRequest request, bool start, bool overwrite = false)
    {
        string file = request.FileName ?? Path.GetFileName(new Uri(request.Url).AbsolutePath);
        // Values given in the request win; otherwise the category comes from the file name and the
        // folder comes from the category.
        string category = request.Category ?? ResolveCategory(file);

        var item = new DownloadItem
        {
            Url = request.Url,
            Kind = request.Kind,
            FileName = file,
            Category = category,
            SaveDirectory = request.SaveDirectory ?? ResolveSaveDirectory(category),
            Description = request.Description,
            QueueId = request.QueueId,
            TotalBytes = request.KnownSize ?? -1,
            Status = start ? DownloadStatus.Starting : DownloadStatus.Queued,
            OverwriteExisting = overwrite
        };

        lock (_gate)
            _items.Add(item);

        Log($"Add {request.Url}");
        ItemAdded?.Invoke(item);
        return item;
    }

    public DownloadItem? AddCompleted(NewDownloadRequest finished)
    {
        // A missing folder or name becomes "", which leaves a path that File.Exists rejects unless
        // such a file really exists.
        string path = Path.Combine(finished.SaveDirectory ?? "", finished.FileName ?? "");
        lock (_gate)
        {
            // Returns null when the file is not on disk or the same URL and path are already
            // listed.
            if (!File.Exists(path) || _items.Any(i => i.Url == finished.Url && i.FullPath == path))
                return null;
        }

        var item = new DownloadItem
        {
            Url = finished.Url,
            FileName = Path.GetFileName(path),
            Category = ResolveCategory(path),
            SaveDirectory = Path.GetDirectoryName(path) ?? "",
            TotalBytes = new FileInfo(path).Length,
            Status = DownloadStatus.Completed
        };
        // ItemAdded is raised inside AddExisting, before the "AddCompleted" entry is logged.
        AddExisting(item);
        Log($"AddCompleted {finished.Url}");
        return item;
    }

    /// <summary>
    /// Writes nothing to Operations, unlike Add.
    /// </summary>
    public void AddExisting(DownloadItem item)
    {
        lock (_gate)
            _items.Add(item);

        ItemAdded?.Invoke(item);
    }

    public void Start(Guid id) => Change(id, "Start", i =>
    {
        // A refused Start is still logged, because Change logs before it applies the edit.
        if (!i.CanStart)
            return false;

        i.Status = DownloadStatus.Downloading;
        i.LastTryAt = DateTime.UtcNow;
        i.ErrorMessage = null;
        i.ErrorKind = null;
        return true;
    });

    public void Pause(Guid id) => Change(id, "Pause", i =>
    {
        // Connecting counts as pausable here even though it is checked apart from IsActive. The
        // live figures are reset, with -1 meaning no ETA.
        if (!i.IsActive && i.Status != DownloadStatus.Connecting)
            return false;

        i.Status = DownloadStatus.Paused;
        i.Speed = 0;
        i.EtaSeconds = -1;
        i.ActiveConnections = 0;
        return true;
    });

    public void Remove(Guid id, bool deleteFiles)
    {
        DownloadItem? item;
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item is not null)
                _items.Remove(item);
        }

        // Logged even for an unknown id. deleteFiles only adds " files" to the entry and deletes
        // nothing.
        Log($"Remove {id}{(deleteFiles ? " files" : "")}");

        if (item is not null)
            ItemRemoved?.Invoke(item);
    }

    public void StartAll()
    {
        Log("StartAll");
        // The log gets "StartAll" and then one "Start {id}" entry for each startable item.
        foreach (var item in Items.Where(i => i.CanStart))
            Start(item.Id);
    }

    public void PauseAll()
    {
        Log("PauseAll");
        foreach (var item in Items.Where(i => i.IsActive || i.Status == DownloadStatus.Connecting))
            Pause(item.Id);
    }

    public void RemoveCompleted()
    {
        Log("RemoveCompleted");
        foreach (var item in Items.Where(i => i.Status == DownloadStatus.Completed).ToList())
            Remove(item.Id, deleteFiles: false);
    }

    public void Redownload(Guid id) => Change(id, "Redownload", i =>
    {
        // Applies whatever the current status is, and clears progress while keeping the known
        // total size.
        i.Status = DownloadStatus.Downloading;
        i.DownloadedBytes = 0;
        i.LiveDownloaded = 0;
        i.Transfer = new TransferState { TotalBytes = i.TotalBytes };
        return true;
    });

    public void UpdateAddress(Guid id, string newUrl, string? cookies = null, string? referrer = null)
        => Change(id, "UpdateAddress", i => { i.Url = newUrl; return true; });

    public void SetSpeedLimit(Guid id, long bytesPerSecond)
        => Change(id, $"SetSpeedLimit {bytesPerSecond}", i => { i.SpeedLimit = Math.Max(0, bytesPerSecond); return true; });

    public void SetConnections(Guid id, int connections)
        => Change(id, $"SetConnections {connections}", i => { i.Connections = connections; return true; });

    public bool Rename(Guid id, string newFileName)
    {
        // Captured because Change returns nothing. It stays false for an unknown id or a blank
        // name, and the method throws if FailNext is set.
        bool done = false;
        Change(id, $"Rename {newFileName}", i =>
        {
            if (string.IsNullOrWhiteSpace(newFileName))
                return false;

            i.FileName = newFileName;
            done = true;
            return true;
        });

        return done;
    }

    public bool SetSaveDirectory(Guid id, string directory)
    {
        bool done = false;
        Change(id, $"SetSaveDirectory {directory}", i =>
        {
            // Refused while the download is active or when the folder is blank.
            if (i.IsActive || string.IsNullOrWhiteSpace(directory))
                return false;

            i.SaveDirectory = directory.Trim();
            done = true;
            return true;
        });

        return done;
    }

    /// <summary>The Properties window's edits, as the real list takes them: null keeps a value, "" clears it.</summary>
    public void UpdateDetails(Guid id, DownloadDetailsChange change)
    {
        // Rename and SetSaveDirectory log their own entries and can each consume FailNext. If
        // FailNext is set, Rename throws and nothing after it runs.
        if (change.FileName is { } name)
            Rename(id, name);
        if (change.SaveDirectory is { } folder)
            SetSaveDirectory(id, folder);

        Change(id, "UpdateDetails", i =>
        {
            i.Description = Apply(change.Description, i.Description);
            i.Referrer = Apply(change.Referrer, i.Referrer);
            i.UserAgent = Apply(change.UserAgent, i.UserAgent);
            i.Cookies = Apply(change.Cookies, i.Cookies);
            i.ExpectedChecksum = Apply(change.ExpectedChecksum, i.ExpectedChecksum);
            // New headers replace the whole set. Otherwise the existing headers are kept, in a
            // case-insensitive copy.
            if (change.Headers is not null || change.Username is not null)
            {
                var headers = new Dictionary<string, string>(change.Headers ?? i.Headers ?? [], StringComparer.OrdinalIgnoreCase);
                // An empty user name removes Authorization. Otherwise the header encodes
                // "user:password", so "u" with "pw" encodes "u:pw", and a null password gives
                // "u:".
                if (change.Username is { Length: 0 })
                    headers.Remove("Authorization");
                else if (change.Username is { } user)
                    headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + change.Password));
                // An empty set is stored as null rather than as an empty dictionary.
                i.Headers = headers.Count == 0 ? null : headers;
            }
            return true;
        });
    }

    /// <summary>
    /// null keeps the current value, "" clears it to null, and any other text replaces it.
    /// </summary>
    private static string? Apply(string? change, string? current) =>
        change is null ? current : change.Length == 0 ? null : change;

    public void SetMediaCookies(Guid id, string? cookiesFile) => Change(id, "SetMediaCookies", i =>
    {
        // Refused for downloads that carry no media details.
        if (i.Media is null)
            return false;

        i.Media.CookiesFile = cookiesFile;
        return true;
    });

    public void MoveToQueue(Guid id, string? queueId)
        => Change(id, $"MoveToQueue {queueId ?? "-"}", i => { i.QueueId = queueId; return true; });

    public void Reorder(Guid id, int newQueueOrder)
        => Change(id, $"Reorder {newQueueOrder}", i => { i.QueueOrder = newQueueOrder; return true; });

    public string ResolveCategory(string fileName)
        => CategoryRules.Resolve(_categories, fileName);

    /// <summary>
    /// Used when the key matches no category.
    /// </summary>
    public string ResolveSaveDirectory(string categoryKey)
        => CategoryRules.Find(_categories, categoryKey)?.Folder ?? "C:\\Downloads";

    /// <summary>
    /// Never renames and never reports a clash, so overwrite handling is not exercised.
    /// </summary>
    public string MakeUniqueFileName(string directory, string fileName) => fileName;
    public bool TargetExists(string directory, string fileName) => false;

    public double TotalSpeed
    {
        get
        {
            // Counts only Downloading items, while ActiveCount below uses IsActive.
            lock (_gate)
                return _items.Where(i => i.Status == DownloadStatus.Downloading).Sum(i => i.Speed);
        }
    }

    public int ActiveCount
    {
        get
        {
            lock (_gate)
                return _items.Count(i => i.IsActive);
        }
    }

    /// <summary>
    /// Bypasses FailNext and the log, and throws ArgumentException for an unknown id. ItemCompleted
    /// fires only when the status moves into Completed, so setting Completed twice fires it once.
    /// </summary>
    public void Update(Guid id, Action<DownloadItem> change)
    {
        var item = Find(id) ?? throw new ArgumentException("Unknown download", nameof(id));
        var previous = item.Status;

        change(item);
        ItemChanged?.Invoke(item);

        if (previous != item.Status && item.Status == DownloadStatus.Completed)
            ItemCompleted?.Invoke(item);

        if (previous != item.Status && item.Status == DownloadStatus.Failed)
            ItemFailed?.Invoke(item);
    }

    public void RaiseChanged(DownloadItem item) => ItemChanged?.Invoke(item);
    public void RaiseAllIdle() => AllIdle?.Invoke();

    private void Change(Guid id, string operation, Func<DownloadItem, bool> apply)
    {
        // Cleared before it is thrown, so exactly one later command fails.
        var exception = FailNext;
        if (exception is not null)
        {
            FailNext = null;
            throw exception;
        }

        Log($"{operation} {id}");

        var item = Find(id);
        // An unknown id or a refused edit raises no event, but the command has already been logged
        // as "Operation id".
        if (item is null || !apply(item))
            return;

        ItemChanged?.Invoke(item);
    }

    private void Log(string operation)
    {
        lock (_gate)
            Operations.Add(operation);
    }
}
