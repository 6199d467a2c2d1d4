/*
 * Connects the downloads dialogs to the app's core services. Most members pass straight through to
 * the download manager, settings and queue store of the CoreServices captured at construction, and
 * the three item events attach handlers directly to the manager's own events. The rest are
 * operating-system helpers: file-type names from shell32, clipboard access with retries, launching
 * files, folders and pages through Process.Start, file moves and checksums on the thread pool, and
 * power actions. One shared instance is built from AppHost.Core the first time Instance is read,
 * so AppHost.Core must be ready by then. Failed shell launches are logged as warnings rather than
 * thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;
using MessageBox = System.Windows.MessageBox;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>The dialogs' view of the app: the windows call this, the app carries it out.</summary>
public sealed class AppDownloadsServices : IDownloadsServices
{
    /// <summary>
    /// Set only by the Instance getter, on its first read.
    /// </summary>
    private static AppDownloadsServices? _instance;

    private readonly CoreServices _core;
    /// <summary>
    /// One PowerActions object per instance, shared by CanHibernate and PerformPowerActionAsync.
    /// </summary>
    private readonly PowerActions _power = new PowerActions();

    /// <summary>
    /// Reads AppHost.Core only on the first access; later reads return the same object.
    /// </summary>
    public static AppDownloadsServices Instance => _instance ??= new AppDownloadsServices(AppHost.Core);

    private AppDownloadsServices(CoreServices core) => _core = core;

    private IDownloadManager Downloads => _core.Downloads;

    /// <summary>
    /// Reads Current on every access rather than caching it; SaveSettings persists whatever the
    /// settings store holds.
    /// </summary>
    public AppSettings Settings => _core.Settings.Current;

    public void SaveSettings() => _core.Settings.Save();

    public IReadOnlyList<QueueDefinition> Queues => _core.Queues.Queues;
    public IReadOnlyList<DownloadItem> Items => Downloads.Items;
    public DownloadItem? Find(Guid id) => Downloads.Find(id);

    public Task<ProbeResult> ProbeAsync(NewDownloadRequest request, CancellationToken ct) =>
        Downloads.ProbeAsync(request, ct);

    public string ResolveCategory(string fileName) => Downloads.ResolveCategory(fileName);
    public string ResolveSaveDirectory(string categoryKey) => Downloads.ResolveSaveDirectory(categoryKey);
    public bool TargetExists(string directory, string fileName) => Downloads.TargetExists(directory, fileName);
    public string MakeUniqueFileName(string directory, string fileName) => Downloads.MakeUniqueFileName(directory, fileName);

    public void Start(Guid id) => Downloads.Start(id);
    public void Pause(Guid id) => Downloads.Pause(id);
    public void SetSpeedLimit(Guid id, long bytesPerSecond) => Downloads.SetSpeedLimit(id, bytesPerSecond);
    public void SetConnections(Guid id, int connections) => Downloads.SetConnections(id, connections);
    public void UpdateAddress(Guid id, string newUrl, string cookies, string referrer) =>
        Downloads.UpdateAddress(id, newUrl, cookies, referrer);
    public bool Rename(Guid id, string newFileName) => Downloads.Rename(id, newFileName);
    public void UpdateDetails(Guid id, DownloadDetailsChange change) => Downloads.UpdateDetails(id, change);
    public bool SetSaveDirectory(Guid id, string directory) => Downloads.SetSaveDirectory(id, directory);
    public void SetMediaCookies(Guid id, string? cookiesFile) => Downloads.SetMediaCookies(id, cookiesFile);

    /// <summary>
    /// The accessors only forward, so the download manager holds each handler until it is removed
    /// again through here or on the manager.
    /// </summary>
    public event Action<DownloadItem>? ItemChanged
    {
        add => Downloads.ItemChanged += value;
        remove => Downloads.ItemChanged -= value;
    }
    public event Action<DownloadItem>? ItemCompleted
    {
        add => Downloads.ItemCompleted += value;
        remove => Downloads.ItemCompleted -= value;
    }
    public event Action<DownloadItem>? ItemRemoved
    {
        add => Downloads.ItemRemoved += value;
        remove => Downloads.ItemRemoved -= value;
    }

    public Task<int> AddManyAsync(IReadOnlyList<NewDownloadRequest> requests, System.Windows.Window? owner,
        string? queueId, bool start) =>
        DownloadFlow.AddManyAsync(requests, owner, queueId, start);

    public Task<NewDownloadRequest?> WaitForBrowserDownloadAsync(Func<NewDownloadRequest, bool> match, CancellationToken ct) =>
        AppHost.State.WaitForBrowserDownloadAsync(match, ct);

    /// <summary>
    /// A null result means no cookie provider is set, which callers can tell apart from an empty
    /// list returned by a provider.
    /// </summary>
    public async Task<IReadOnlyList<NetscapeCookie>?> GetBrowserCookiesAsync(string url, CancellationToken ct)
    {
        var provider = AppHost.State.CookieProvider;
        return provider is null ? null : await provider(url, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes into the app's cookies folder; DeleteCookiesFile removes such a file once it is no
    /// longer needed.
    /// </summary>
    public string WriteCookiesFile(IReadOnlyList<NetscapeCookie> cookies) =>
        NetscapeCookieWriter.Write(_core.Paths.CookiesDir, cookies, "yt");

    public void DeleteCookiesFile(string path) => NetscapeCookieWriter.TryDelete(path);

    // --- file-kind names ---

    private const uint FileAttributeNormal = 0x80;
    /// <summary>
    /// TYPENAME asks the shell for the type description; USEFILEATTRIBUTES makes it answer from the
    /// extension and the given attributes without touching any real file.
    /// </summary>
    private const uint ShgfiTypeName = 0x400;
    private const uint ShgfiUseFileAttributes = 0x10;

    /// <summary>
    /// The field order and the 260- and 80-character inline buffers follow the shell's SHFILEINFOW
    /// layout, so Marshal.SizeOf gives the size SHGetFileInfo expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
                                               ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);

    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();
    /// <summary>
    /// Static cache filled by WindowsDisplayLanguage and shared by all callers.
    /// </summary>
    private static string? _windowsLanguage;

    /// <summary>
    /// Only the part before the first dash is compared, so "de-DE" and "de" both match a Windows
    /// language of "de", ignoring case.
    /// </summary>
    public string? GetFileTypeName(string fileName, string uiLanguage)
    {
        // The description comes in the system's own language, so it is only
        // used when that matches the UI's.
        if (!string.Equals(WindowsDisplayLanguage(), uiLanguage.Split('-')[0],
                           StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The extension keeps its dot, e.g. "report.pdf" gives ".pdf", and that is all the shell
        // is asked about; a name without an extension returns null.
        string ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext))
        {
            return null;
        }

        var info = new ShFileInfo();
        IntPtr result = SHGetFileInfo(ext, FileAttributeNormal, ref info,
                                      (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiTypeName | ShgfiUseFileAttributes);
        // A zero return means the shell call failed; a blank description is treated the same way,
        // so callers only ever get null or a trimmed name.
        return result == IntPtr.Zero || string.IsNullOrWhiteSpace(info.szTypeName)
            ? null
            : info.szTypeName.Trim();
    }

    /// <summary>
    /// The language Windows shows, read once. When that culture is unknown,
    /// the installed UI culture stands in.
    /// </summary>
    private static string WindowsDisplayLanguage()
    {
        if (_windowsLanguage is not null)
        {
            return _windowsLanguage;
        }

        string language;
        try
        {
            // The language ID is turned into a culture; an ID .NET does not know throws
            // CultureNotFoundException.
            language = CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).TwoLetterISOLanguageName;
        }
        catch (CultureNotFoundException)
        {
            language = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        }

        // The assignment caches the result and returns it, so later calls skip the native lookup.
        return _windowsLanguage = language;
    }

    public string? GetClipboardText()
    {
        // Up to three immediate attempts with no delay between them; if all three throw, the
        // result is null, the same as when there is no text.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Checking ContainsText first means non-text clipboard content gives null.
                return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
            }
            catch (ExternalException)
            {
                // Something else is holding it — worth another try, not an error box.
            }
        }

        return null;
    }

    public void SetClipboardText(string text)
    {
        // Returns as soon as one attempt succeeds; only ExternalException is retried, and any
        // other exception reaches the caller.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return;
            }
            catch (ExternalException)
            {
                // Something else is holding it — the next try usually isn't.
            }
        }

        // Three tries cover a clipboard manager with its locks; one that keeps
        // it longer says so, in the log.
        Log.Warn("The clipboard stayed locked; nothing was copied");
    }

    public void OpenFile(string path) => ShellRun(new ProcessStartInfo(path) { UseShellExecute = true }, "open file");

    // The "openas" verb is tried first, as Explorer's context menu uses it.
    public void OpenWith(string path)
    {
        try
        {
            // Disposing the returned Process only releases the handle; the launched program keeps
            // running.
            using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "openas" });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No "openas" verb on that file type, or no dialog for the verb -
            // the rundll32 entry point is what Windows hands the same files.
            ShellRun(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rundll32.exe"),
                                          "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = false }, "open with");
        }
    }

    public void ShowInFolder(string path)
    {
        // A full path to explorer.exe in the Windows folder, started without shell execution.
        string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

        // Three cases in order: an existing file is selected in Explorer; otherwise its parent
        // folder is opened, e.g. a moved "C:\D\a.zip" opens "C:\D"; otherwise the path itself is
        // opened if it is a folder. If none of these exist, nothing happens.
        if (File.Exists(path))
        {
            // /select wants its argument quoted, so paths with spaces stay whole.
            ShellRun(new ProcessStartInfo(explorer, $"/select,\"{path}\"") { UseShellExecute = false }, "show in folder");
            return;
        }

        // The thing went somewhere else since - the folder it was in is the best left to show.
        string? folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            ShellRun(new ProcessStartInfo(folder) { UseShellExecute = true }, "open folder");
        }
        else if (Directory.Exists(path))
        {
            ShellRun(new ProcessStartInfo(path) { UseShellExecute = true }, "open folder");
        }
    }

    public void OpenUrl(string url)
    {
        // Relative addresses and any scheme other than http or https are ignored without a
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme is not ("http" or "https"))
        {
            return;
        }

        // AbsoluteUri passes on the parsed, escaped form of the address rather than the raw input.
        ShellRun(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }, "open page");
    }

    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// Runs on the thread pool; cancellation is checked only before the move begins, because
    /// File.Move cannot be stopped partway. Errors from the move, such as a destination that
    /// already exists, surface through the returned task.
    /// </summary>
    public Task MoveFileAsync(string source, string destination, CancellationToken ct) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            string? folder = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(folder))
            {
                // Creates any missing folders along the destination path before moving into it.
                Directory.CreateDirectory(folder);
            }

            File.Move(source, destination);
        }, ct);

    /// <summary>
    /// Task.Run keeps any synchronous part of the checksum work off the calling thread; a token
    /// already cancelled before the work is scheduled yields a cancelled task.
    /// </summary>
    public Task<string> ComputeChecksumAsync(string path, string algorithm,
                                             IProgress<double>? progress, CancellationToken ct) =>
        Task.Run(() => Checksum.ComputeAsync(path, algorithm, progress, ct), ct);

    public Task<bool> VerifyChecksumAsync(string path, string expected, IProgress<double>? progress, CancellationToken ct) =>
        Task.Run(() => Checksum.VerifyAsync(path, expected, progress, ct), ct);

    public bool CanHibernate => _power.CanHibernate;

    /// <summary>
    /// Shutdown waits up to a five-second delay through PowerActions; Sleep and Hibernate are
    /// called directly, and any other action does nothing.
    /// </summary>
    public async Task PerformPowerActionAsync(CompletionAction action, bool force)
    {
        switch (action)
        {
            case CompletionAction.Shutdown:
                await _power.ShutdownAsync(force, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                break;

            case CompletionAction.Sleep:
                _power.Sleep(force);
                break;

            case CompletionAction.Hibernate:
                _power.Hibernate(force);
                break;
        }
    }

    /// <summary>
    /// Only these three exception types are caught and logged as "Could not " plus the given
    /// action; any other exception reaches the caller.
    /// </summary>
    private static void ShellRun(ProcessStartInfo info, string what)
    {
        try
        {
            using var _ = Process.Start(info);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Warn("Could not " + what, ex);
        }
    }
}
