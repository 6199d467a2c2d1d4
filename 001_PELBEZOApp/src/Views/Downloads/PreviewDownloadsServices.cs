using System.IO;

using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.App.ViewModels.Downloads;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Pelbezo.App.Views.Downloads.Design;

/// <summary>
/// The in-memory service the Downloads pages render against in design scenes: a list of items
/// and a probe that answers instantly. Nothing here touches a queue worker, the registry or the
/// disk (the file checks answer from sets a scene fills), so each design scene starts in a known
/// state.
/// </summary>
public sealed class PreviewDownloadsServices : IDownloadsServices
{
    /// <summary>The folder new downloads default to in the scenes that do not say otherwise.</summary>
    public const string Downloads = @"C:\Users\Galvazo\Downloads";

    private readonly List<DownloadItem> _items = [];

    public PreviewDownloadsServices()
    {
        Settings = new AppSettings();
        SettingsService.Normalize(Settings);
        Settings.Save.DefaultFolder = Downloads;
        Settings.Categories = Category.CreateDefaults(Downloads);
        Queues = [
            new QueueDefinition { Id = "main", BuiltIn = true },
            new QueueDefinition { Id = "sync", BuiltIn = true },
            new QueueDefinition { Id = "night", Name = "Night downloads" },
        ];
    }

    public AppSettings Settings { get; }
    public IReadOnlyList<QueueDefinition> Queues { get; }
    public IReadOnlyList<DownloadItem> Items => _items;

    /// <summary>A probe the scene wants the view model to see; nothing else is answered.</summary>
    public Func<NewDownloadRequest, ProbeResult>? Probe { get; set; }

    /// <summary>What the clipboard pages read and write in this scene.</summary>
    public string? ClipboardText { get; set; }

    public DownloadItem Add(DownloadItem item) { _items.Add(item); return item; }

    public void SaveSettings() { }

    public DownloadItem? Find(Guid id) => _items.FirstOrDefault(i => i.Id == id);

    public Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct)
    {
        if (Probe is { } probe)
        {
            return Task.FromResult(probe(request));
        }

        // Not answered: hang until cancelled, the way the real probe waits on the server.
        var pending = new System.Threading.Tasks.TaskCompletionSource<ProbeResult>();
        ct.Register(() => pending.TrySetCanceled(ct));
        return pending.Task;
    }

    /// <summary>Files that have already been saved when a new download is being added.</summary>
    public HashSet<string> ExistingFiles { get; } = new(StringComparer.OrdinalIgnoreCase);

    // ---- saving-to: paths the Files page renders as if the disk confirmed them. ------------

    public string ResolveCategory(string fileName)
    {
        string ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        return Settings.Categories.FirstOrDefault(c => c.Extensions.Contains(ext))?.Key
               ?? "General";
    }

    public string ResolveSaveDirectory(string categoryKey) =>
        Settings.Categories.FirstOrDefault(c => c.Key == categoryKey)?.Folder is { Length: > 0 } folder
            ? folder : Downloads;

    public bool TargetExists(string directory, string fileName) =>
        ExistingFiles.Contains(Path.Combine(directory, fileName));

    public string MakeUniqueFileName(string directory, string fileName)
    {
        // "Taken" is the ExistingFiles set, so the answer grows " (2)", " (3)", …
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);
        string candidate = fileName;
        for (int n = 2; TargetExists(directory, candidate); n++)
        {
            candidate = $"{stem} ({n}){ext}";
        }
        return candidate;
    }

    // ---- Commands the design scenes only need to accept: nothing runs in a preview. --------

    public void Start(Guid id) { }

    public void Pause(Guid id) { }

    public void SetSpeedLimit(Guid id, long bytesPerSecond)
    {
        // The preview honours the write, so the details tab reads back what was asked.
        DownloadItem? item = Find(id);
        if (item is not null)
        {
            item.SpeedLimit = bytesPerSecond;
        }
    }

    public void SetConnections(Guid id, int connections) { }

    public void UpdateAddress(Guid id, string newUrl, string? cookies, string? referrer)
    {
        // The scene flips this to show the dialog meeting a refused address.
        if (RejectNewAddress)
        {
            throw new ArgumentException("The new address is not a valid URL for this download.", nameof(newUrl));
        }
    }

    public bool Rename(Guid id, string newFileName) => true;
    public void UpdateDetails(Guid id, Pelbezo.Core.Downloads.DownloadDetailsChange change) { }
    public bool SetSaveDirectory(Guid id, string directory) => true;
    public void SetMediaCookies(Guid id, string? cookiesFile) { }

    /// <summary>Preview instances never raise these; they exist to honour the interface.</summary>
    public event Action<DownloadItem>? ItemChanged { add { } remove { } }
    public event Action<DownloadItem>? ItemCompleted { add { } remove { } }
    public event Action<DownloadItem>? ItemRemoved { add { } remove { } }

    /// <summary>The design scenes never wait on this; it exists to honour the interface.</summary>
    public Task<int> AddManyAsync(IReadOnlyList<NewDownloadRequest> requests, Window? owner, string queueId, bool start) =>
        Task.FromResult(requests.Count);

    /// <summary>
    /// No browser hands anything off in a design scene — the wait answers null once cancelled.
    /// </summary>
    public Task<NewDownloadRequest?> WaitForBrowserDownloadAsync(
        Func<NewDownloadRequest, bool> match, CancellationToken ct)
    {
        var pending = new System.Threading.Tasks.TaskCompletionSource<NewDownloadRequest?>();
        ct.Register(() => pending.TrySetResult(null));
        return pending.Task;
    }

    /// <summary>No browser to ask in a design scene.</summary>
    public Task<IReadOnlyList<NetscapeCookie>?> GetBrowserCookiesAsync(string url, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<NetscapeCookie>?>(null);

    public string WriteCookiesFile(IReadOnlyList<NetscapeCookie> cookies) => @"C:\Users\Galvazo\AppData\Local\PELBEZO\cookies\cookies-yt-preview.txt";

    public void DeleteCookiesFile(string path) { }

    /// <summary>
    /// The English names the scenes show ("Disc Image File", "Application", …); for any other
    /// language or extension the answer is null.
    /// </summary>
    public string? GetFileTypeName(string fileName, string? uiLanguage) =>
        uiLanguage != "en" ? null : Path.GetExtension(fileName).ToLowerInvariant() switch {
            ".iso" => "Disc Image File", ".exe" => "Application", ".zip" => "Compressed (zipped) Folder",
            ".pdf" => "Microsoft Edge PDF Document", ".mkv" => "MKV File", _ => null,
        };

    /// <summary>
    /// The checksum page reads and writes the clipboard through these — in design the scene's
    /// <see cref="ClipboardText"/> is what both directions move.
    /// </summary>
    public string? GetClipboardText() => ClipboardText;

    public void SetClipboardText(string? text) => ClipboardText = text;

    public void OpenFile(string path) { }
    public void OpenWith(string path) { }
    public void ShowInFolder(string path) { }

    /// <summary>Nothing opens from the design window.</summary>
    public void OpenUrl(string url) { }

    /// <summary>
    /// Set by a scene that wants Change Address to meet a refusal.
    /// </summary>
    public bool RejectNewAddress { get; set; }

    /// <summary>
    /// What the post-completion checks answer in this scene: a string stands for the checksum, a
    /// bool for the verification, and anything else leaves the run hanging on its own progress so
    /// the page's busy state can be seen. Files exist unless listed in <see cref="MissingFiles"/>.
    /// </summary>
    public object? ChecksumAnswer { get; set; }

    /// <summary>Files the scenes pretend are gone.</summary>
    public HashSet<string> MissingFiles { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool FileExists(string path) => !MissingFiles.Contains(path);

    public bool DirectoryExists(string path) => true;

    public Task MoveFileAsync(string source, string destination, CancellationToken ct) => Task.CompletedTask;

    public Task<string> ComputeChecksumAsync(string path, string algorithm, IProgress<double>? progress, CancellationToken ct) =>
        ChecksumAnswer is string digest ? Task.FromResult(digest) : Running<string>(progress, ct);

    public Task<bool> VerifyChecksumAsync(string path, string expected, IProgress<double>? progress, CancellationToken ct) =>
        ChecksumAnswer is bool verdict ? Task.FromResult(verdict) : Running<bool>(progress, ct);

    private static Task<T> Running<T>(IProgress<double>? progress, CancellationToken ct)
    {
        progress?.Report(0.42);
        var pending = new System.Threading.Tasks.TaskCompletionSource<T>();
        ct.Register(() => pending.TrySetCanceled(ct));
        return pending.Task;
    }

    /// <summary>The power buttons answer this without asking the OS.</summary>
    public bool CanHibernate => true;

    public Task PerformPowerActionAsync(CompletionAction action, bool force) => Task.CompletedTask;
}
