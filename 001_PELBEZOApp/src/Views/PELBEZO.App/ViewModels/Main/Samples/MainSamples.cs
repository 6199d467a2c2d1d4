/*
 * Builds main-window view models in fixed states for screenshots. CreateServices combines settings
 * with a fixed default folder and categories, an in-memory queue manager holding three queues, an
 * in-memory download manager over the given items, and a trial license. CreatePopulated and
 * CreateEmpty wrap those services in a MainViewModel with a shell that does nothing. CreateItems
 * builds the sample list and routes most rows through Active, Stopped or Done, which fill in byte
 * counts, segment checkpoints and transfer state so each row is consistent. Prime then seeds speed
 * histories, ticks the model, samples free space and selects the first row, so it must run after
 * the view model exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelbezo.App.Services;
using Pelbezo.App.ViewModels.Design;
using Pelbezo.App.Views.Common;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.App.ViewModels.Main.Samples;

/// <summary>
///     Fixtures of main-window states for the screenshot harness, built on real services over a fixed
///     list of sample downloads.
/// </summary>
public static class MainSamples
{
    /// <summary>
    /// Fixed local clock for the samples; CreateItems derives every LastTryAt from its date part,
    /// so the rows show the same timestamps on every run.
    /// </summary>
    public static readonly DateTime Now = new(2026, 10, 17, 14, 34, 0, DateTimeKind.Local);

    private const long KB = 1024L, MB = KB * 1024, GB = MB * 1024;
    /// <summary>
    /// Root of every sample path: the settings default folder, the category defaults built by
    /// CreateCategories, and the save directory of the one finished row filed under General.
    /// </summary>
    private const string Downloads = @"C:\Users\Alex\Downloads";

    /// <summary>One real services bag over the given items; no engine, so every mutating command is a
    /// guaranteed no-op and the fixtures can never touch the machine.</summary>
    public static MainServices CreateServices(IEnumerable<DownloadItem> items, bool mainQueueRunning,
        ExtensionConnectionState extension, string? dataDirectory = null)
    {
        // With no dataDirectory the app paths root at a fixed folder under the system temp path,
        // so repeated runs all share that one location.
        var settings = new SettingsService(new AppPaths(dataDirectory ?? Path.Combine(Path.GetTempPath(), "pelbezo-samples")));
        settings.Current.Save.DefaultFolder = Downloads;
        // Categories must be set before the download manager is built below, because that manager
        // receives settings.Current.Categories.
        settings.Current.Categories = CreateCategories();
        // Main and synchronization are built in; the third is a user queue whose name is localized
        // when the fixture is built. The night queue is never started here, so items queued in it
        // stay waiting.
        var queue = new InMemoryQueueManager([new QueueDefinition { Id = QueueDefinition.MainQueueId, BuiltIn = true },
            new QueueDefinition { Id = QueueDefinition.SynchronizationQueueId, BuiltIn = true },
            new QueueDefinition { Id = NightQueueId, Name = UserText("Night downloads", "تنزيلات الليل") }]);
        // Only the main queue can be started by the fixtures, and only for the populated state;
        // the empty state leaves all three stopped.
        if (mainQueueRunning) queue.StartQueue(QueueDefinition.MainQueueId);
        var appState = new AppState { ExtensionState = extension };
        return new MainServices(new InMemoryDownloadManager(items, settings.Current.Categories), queue, settings,
            FixedLicenseService.Trial(23), appState);
    }

    public const string NightQueueId = "night";

    public static List<Category> CreateCategories() => Category.CreateDefaults(Downloads);
    /// <summary>
    /// The language is checked once, when the string is built, so changing direction later does not
    /// update text that is already in the fixtures.
    /// </summary>
    private static string UserText(string english, string arabic) => Localization.LocalizationManager.IsRightToLeft ? arabic : english;

    /// <summary>The single file for the properties/refresh/grabber fixtures, with a real resume point,
    /// so the dialog has everything to show.</summary>
    public static DownloadItem WatchedDownload(DateTime startedUtc) => new()
    {
        FileName = "Figma-126.4.7-x64.exe", Url = "https://desktop.figma.com/win/Figma-126.4.7-x64.exe",
        SaveDirectory = @"C:\Users\Alex\Downloads\Programs", Category = "Programs", LastTryAt = startedUtc,
        Connections = 8, TotalBytes = 812_646_400L, Status = DownloadStatus.Downloading, Speed = 13_212_057.6,
        Transfer = { TotalBytes = 812_646_400L, ResumeSupported = true }
    };

    /// <summary>
    /// Populated state: sample items, a running main queue and a connected extension, then Prime
    /// adds histories and a selection; with no shell given, a SampleShellInteractions is used.
    /// </summary>
    public static MainViewModel CreatePopulated(IShellInteractions? shell = null)
    {
        var vm = new MainViewModel(CreateServices(CreateItems(), mainQueueRunning: true, ExtensionConnectionState.Connected),
            shell ?? new SampleShellInteractions());
        Prime(vm);
        return vm;
    }

    /// <summary>
    /// Empty state: no items, no running queue and the extension reported as not installed; it
    /// skips Prime but still ticks and samples free space so the status figures are filled in.
    /// </summary>
    public static MainViewModel CreateEmpty(IShellInteractions? shell = null)
    {
        var vm = new MainViewModel(CreateServices([], mainQueueRunning: false, ExtensionConnectionState.NotInstalled),
            shell ?? new SampleShellInteractions());
        vm.Tick();
        vm.RefreshFreeSpaceNow();
        return vm;
    }

    /// <summary>Fills each live row's speed sparkline and the total-speed graph, takes a synchronous
    /// free-space sample, and selects the first row.</summary>
    public static void Prime(MainViewModel vm)
    {
        // The first row is captured before the histories are filled; on an empty list
        // FirstOrDefault gives null and the selection step at the end is skipped.
        var selected = vm.Downloads.Cast<DownloadRowViewModel>().FirstOrDefault();
        // Only rows in the Downloading state get a sparkline; seeding with Order + 1 ties each
        // row's curve to its position, so the same row draws the same curve on every run.
        foreach (var row in vm.Rows.Where(r => r.Status == DownloadStatus.Downloading))
            foreach (var sample in SpeedSamples(row.Speed, row.Order + 1)) row.SpeedHistory.Add(sample);
        foreach (var sample in SampleDownloads.TotalSpeedSamples()) vm.TotalSpeedHistory.Add(sample);
        vm.Tick();
        vm.RefreshFreeSpaceNow();
        // Selects just that one row, the first in the Downloads view.
        if (selected != null) vm.SetSelection([selected]);
    }

    /// <summary>Several rows in each state: active, processing, connecting, stopped with a known
    /// failure, finished, queued in MAIN and waiting in the NIGHT queue.</summary>
    public static List<DownloadItem> CreateItems()
    {
        // Times of day are added to midnight of Now, and AddDays(-1) to AddDays(-3) push the
        // finished rows back over earlier days, so the finished list spans several dates.
        var today = Now.Date;
        return
        [
            Active(new DownloadItem
            {
                FileName = "ubuntu-24.04.3-desktop-amd64.iso",
                Url = "https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso",
                SaveDirectory = @"C:\Users\Alex\Downloads\Compressed", Category = "Compressed",
                Description = "Ubuntu 24.04.3 LTS", LastTryAt = today.AddHours(14).AddMinutes(32), Connections = 8,
                TotalBytes = 6_345_887_744L
            }, progress: 0.784, speed: 19_293_798.4, segments: 8, active: 6, seed: 1),
            Active(new DownloadItem
            {
                Kind = DownloadKind.Video, FileName = "Kyoto in 4K — Autumn Walk (HDR).mp4",
                Url = "https://www.youtube.com/watch?v=kY0t04kAut1",
                SaveDirectory = @"C:\Users\Alex\Downloads\Video", Category = "Video", Description = "YouTube · 2160p60 · MP4",
                LastTryAt = today.AddHours(14).AddMinutes(30), Connections = 4, TotalBytes = 431_984_640L
            }, progress: 0.341, speed: 4_404_019.2, segments: 4, active: 4, seed: 2),
            Active(new DownloadItem
            {
                FileName = "blender-4.5.3-windows-x64.zip",
                Url = "https://download.blender.org/release/Blender4.5/blender-4.5.3-windows-x64.zip",
                SaveDirectory = @"C:\Users\Alex\Downloads\Compressed", Category = "Compressed",
                LastTryAt = today.AddHours(14).AddMinutes(29), Connections = 8, TotalBytes = 407_896_064L
            }, progress: 0.126, speed: 2_097_152, segments: 8, active: 8, seed: 3),
            // Post-download media: a video that finished downloading and is now being muxed into a
            // single MP4.
            new DownloadItem
            {
                Kind = DownloadKind.Video, FileName = "مراجعة شاملة لهاتف Galaxy S26 Ultra.mp4",
                Url = "https://www.youtube.com/watch?v=S26UltraReview", SaveDirectory = @"C:\Users\Alex\Downloads\Video",
                Category = "Video", Description = "YouTube · 1080p · MP4", LastTryAt = today.AddHours(14).AddMinutes(21),
                TotalBytes = 286_261_248L, DownloadedBytes = 286_261_248L, Status = DownloadStatus.Processing,
                ProcessingProgress = 0.42, StatusDetail = "Merging audio and video…",
                Media = new MediaRequest { PageUrl = "https://www.youtube.com/watch?v=S26UltraReview",
                    Title = "مراجعة شاملة لهاتف Galaxy S26 Ultra" }
            },
            new DownloadItem
            {
                FileName = "android-studio-2025.2.1.8-windows.exe",
                Url = "https://redirector.gvt1.com/edgedl/android/studio/install/2025.2.1.8/android-studio-2025.2.1.8-windows.exe",
                SaveDirectory = @"C:\Users\Alex\Downloads\Programs", Category = "Programs",
                LastTryAt = today.AddHours(14).AddMinutes(33), TotalBytes = 1_460_617_216L,
                Status = DownloadStatus.Connecting, StatusDetail = "Connecting…"
            },
            Stopped(new DownloadItem
            {
                FileName = "محاضرة الذكاء الاصطناعي - الجزء الثالث.mkv",
                Url = "https://media.example-university.edu/ai/lecture-03.mkv",
                SaveDirectory = @"C:\Users\Alex\Downloads\Video", Category = "Video", Description = "مقرر تعلم الآلة",
                LastTryAt = today.AddDays(-1).AddHours(21).AddMinutes(8), TotalBytes = 1_481_637_478L,
                Status = DownloadStatus.Paused
            }, progress: 0.462, segments: 8, seed: 6),
            Stopped(new DownloadItem
            {
                FileName = "Adobe_Express_Installer.zip",
                Url = "https://cdn.example.com/files/Adobe_Express_Installer.zip?token=expired",
                SaveDirectory = @"C:\Users\Alex\Downloads\Compressed", Category = "Compressed",
                LastTryAt = today.AddHours(11).AddMinutes(4), TotalBytes = 162_529_280L,
                Status = DownloadStatus.Failed, ErrorKind = DownloadErrorKind.HttpStatus,
                ErrorMessage = "The server refused the download (HTTP 403)."
            }, progress: 0.215, segments: 4, seed: 7),
            // Waiting in MAIN — the queue's start button is enabled on selection.
            new DownloadItem { FileName = "node-v24.11.0-x64.msi", Url = "https://nodejs.org/dist/v24.11.0/node-v24.11.0-x64.msi",
                SaveDirectory = @"C:\Users\Alex\Downloads\Programs", Category = "Programs", TotalBytes = 32_925_696L, Status = DownloadStatus.Queued,
                QueueId = "main" },
            // Waiting in a NON-running queue — selecting it leaves the start button disabled.
            new DownloadItem { FileName = "The.Grand.Tour.S05E01.2160p.WEB.mkv",
                Url = "https://media.example.net/tv/grand-tour/s05e01-2160p.mkv", SaveDirectory = @"C:\Users\Alex\Downloads\Video",
                Category = "Video", TotalBytes = 15_247_073_280L, Status = DownloadStatus.Queued, QueueId = NightQueueId },
            // The finished list.
            Done(new DownloadItem { FileName = "تقرير المبيعات السنوي 2026.pdf", Url = "https://intranet.example.com/reports/annual-sales-2026.pdf",
                SaveDirectory = @"C:\Users\Alex\Downloads\Documents", Category = "Documents", Description = "نسخة مجلس الإدارة",
                LastTryAt = today.AddHours(9).AddMinutes(47), TotalBytes = 13_002_342L }),
            Done(new DownloadItem { FileName = "VSCodeUserSetup-x64-1.105.1.exe", Url = "https://update.code.visualstudio.com/1.105.1/win32-x64-user/stable",
                SaveDirectory = @"C:\Users\Alex\Downloads\Programs", Category = "Programs",
                LastTryAt = today.AddHours(9).AddMinutes(12), TotalBytes = 109_051_904L }),
            Done(new DownloadItem { Kind = DownloadKind.Video, FileName = "مقام الصبا - عزف عود منفرد.mp3",
                Url = "https://soundcloud.com/example/maqam-saba-oud", SaveDirectory = @"C:\Users\Alex\Downloads\Music",
                Category = "Music", Description = "MP3 · 320 kbps", LastTryAt = today.AddDays(-1).AddHours(18).AddMinutes(40), TotalBytes = 25_480_192L }),
            Done(new DownloadItem { FileName = "dotnet-sdk-10.0.402-win-x64.exe",
                Url = "https://builds.dotnet.microsoft.com/dotnet/Sdk/10.0.402/dotnet-sdk-10.0.402-win-x64.exe",
                SaveDirectory = @"C:\Users\Alex\Downloads\Programs", Category = "Programs",
                LastTryAt = today.AddDays(-2).AddHours(16).AddMinutes(5), TotalBytes = 228_589_568L }),
            Done(new DownloadItem { FileName = "Annual_Report_2026_Final.docx", Url = "https://example.sharepoint.com/sites/finance/Annual_Report_2026_Final.docx",
                SaveDirectory = @"C:\Users\Alex\Downloads\Documents", Category = "Documents",
                LastTryAt = today.AddDays(-2).AddHours(10).AddMinutes(51), TotalBytes = 2_516_582L }),
            Done(new DownloadItem { FileName = "The Daily Dev — Episode 142.opus",
                Url = "https://podcasts.example.fm/dailydev/142.opus", SaveDirectory = @"C:\Users\Alex\Downloads\Music",
                Category = "Music", Description = "Podcast", LastTryAt = today.AddDays(-3).AddHours(8).AddMinutes(15), TotalBytes = 67_108_864L }),
            Done(new DownloadItem { FileName = "wallpaper-4k-wadi-rum.jpg", Url = "https://images.example.com/4k/wadi-rum.jpg",
                SaveDirectory = Downloads, Category = "General",
                LastTryAt = today.AddDays(-3).AddHours(7).AddMinutes(58), TotalBytes = 10_276_044L }),
            new DownloadItem { FileName = "Windows11_InsiderPreview_Client_x64_en-us_27950.iso",
                Url = "https://software-static.download.prss.microsoft.com/dbazure/Windows11_InsiderPreview_27950.iso",
                SaveDirectory = @"C:\Users\Alex\Downloads\Compressed", Category = "Compressed",
                Description = UserText("Insider Preview build 27950", "نسخة المعاينة 27950"), TotalBytes = 7_024_215_040L,
                Status = DownloadStatus.Incomplete }
        ];
    }

    /// <summary>
    /// Turns an item into a live transfer at the fraction progress (0 to 1). Example for the third
    /// row: 407,896,064 × 0.126 truncates to 51,394,904 bytes; the remaining 356,501,160 divided by
    /// 2,097,152 gives an ETA of about 170 seconds. A speed of zero would make the ETA divide by
    /// zero in double arithmetic and produce infinity rather than throw.
    /// </summary>
    private static DownloadItem Active(DownloadItem item, double progress, double speed, int segments, int active, int seed)
    {
        item.Status = DownloadStatus.Downloading;
        // The cast truncates toward zero, and DownloadedBytes mirrors the live figure so both
        // counters agree.
        item.LiveDownloaded = (long)(item.TotalBytes * progress);
        item.DownloadedBytes = item.LiveDownloaded;
        item.Speed = speed;
        item.EtaSeconds = (item.TotalBytes - item.LiveDownloaded) / speed;
        item.ActiveConnections = active;
        item.Transfer.TotalBytes = item.TotalBytes;
        item.Transfer.ResumeSupported = true;
        // One set of segment snapshots feeds both the live segments and the saved checkpoint; the
        // checkpoint copy keeps only Start, End and Downloaded.
        var snapshots = SampleDownloads.BuildSegments(item.TotalBytes, progress, segments, active, seed);
        item.Transfer.LiveSegments = snapshots;
        item.Transfer.Segments = snapshots.Select(s => new SegmentState { Start = s.Start, End = s.End, Downloaded = s.Downloaded }).ToList();
        // Video rows get a single video stream that holds the item's own Transfer object, so the
        // stream and the item report the same segments and totals. The title is the file name
        // without its extension.
        if (item.Kind == DownloadKind.Video)
        {
            var media = new MediaStreamState { Role = "video", Ext = "mp4", Transfer = item.Transfer };
            item.Media = new MediaRequest { PageUrl = item.Url, Title = Path.GetFileNameWithoutExtension(item.FileName), Streams = [media] };
        }
        return item;
    }

    /// <summary>Partial: a valid segment checkpoint, so Resume is enabled.</summary>
    private static DownloadItem Stopped(DownloadItem item, double progress, int segments, int seed)
    {
        // The status set by the caller (Paused or Failed) is left as is. Example: 162,529,280 ×
        // 0.215 truncates to 34,943,795 bytes. Segments are built with zero active connections,
        // and no live segments, speed or ETA are set.
        item.DownloadedBytes = (long)(item.TotalBytes * progress);
        item.Transfer.TotalBytes = item.TotalBytes;
        item.Transfer.ResumeSupported = true;
        item.Transfer.Segments = SampleDownloads.BuildSegments(item.TotalBytes, progress, segments, 0, seed)
            .Select(s => new SegmentState { Start = s.Start, End = s.End, Downloaded = s.Downloaded }).ToList();
        return item;
    }

    /// <summary>
    /// Marks the item finished with every byte counted; CompletedAt reuses LastTryAt, and no
    /// segments are built.
    /// </summary>
    private static DownloadItem Done(DownloadItem item)
    {
        item.Status = DownloadStatus.Finished;
        item.DownloadedBytes = item.TotalBytes;
        item.CompletedAt = item.LastTryAt;
        item.Transfer.TotalBytes = item.TotalBytes;
        item.Transfer.ResumeSupported = true;
        return item;
    }

    /// <summary>A repeatable minute of speed samples around the given speed, ramping up over the first
    /// few.</summary>
    internal static IEnumerable<double> SpeedSamples(double speed, int seed)
    {
        // The same seed always yields the same sequence. The walk starts at 60% of the target
        // speed.
        var rnd = new Random(seed * 7919);
        var value = speed * 0.6;
        for (var i = 0; i < 60; i++)
        {
            // Each step adds noise of -0.42 to +0.58 times 18% of speed, which averages about
            // +1.4% of speed per step, so the curve drifts upward.
            value += (rnd.NextDouble() - 0.42) * speed * 0.18;
            // Keeps the walk between 35% and 130% of the target speed.
            value = Math.Clamp(value, speed * 0.35, speed * 1.3);
            // The first four samples are scaled by 1/5, 2/5, 3/5 and 4/5 to form the ramp. For a
            // speed of 2,097,152, the starting value of 1,258,291.2 before noise would be drawn at
            // about 251,658 on the first sample.
            yield return i < 4 ? value * (i + 1) / 5.0 : value;
        }
    }
}

/// <summary>Fixture host: owns no window, has no disk behind it.</summary>
public sealed class SampleShellInteractions : IShellInteractions
{
    /// <summary>
    /// There is no window, so any dialog that needs an owner gets null.
    /// </summary>
    public System.Windows.Window? Owner => null;
    public NewDownloadRequest? ShowAddUrl(string? prefillUrl) => null;
    public Task AddDownloadAsync(NewDownloadRequest request) => Task.CompletedTask;
    /// <summary>
    /// Reports that no downloads were added and starts nothing.
    /// </summary>
    public Task<int> AddDownloadsAsync(IReadOnlyList<NewDownloadRequest> requests, string queueId, bool start) => Task.FromResult(0);
    public void ShowProgress(Guid downloadId) { }
    public void ShowProperties(Guid downloadId) { }
    public void ShowRefreshAddress(Guid downloadId) { }
    public void ShowMoveRename(Guid downloadId) { }
    /// <summary>
    /// Returns null for every prompt, the same result as the other pickers and prompts here.
    /// </summary>
    public long? AskSpeedLimit(long currentBytesPerSecond) => null;
    public void ShowBatch(string? initialText) { }
    public void ShowGrabber(GrabberRequest request) { }
    public void ShowOptions(string page) { }
    public void ShowScheduler(string queueId) { }
    public void ShowAbout() { }
    public void ShowRegistration() { }
    public void ShowShortcuts() { }
    public void ShowExtensionHelp() { }
    public Task CheckForUpdatesAsync() => Task.CompletedTask;
    /// <summary>
    /// Every message dialog answers Cancel, so any command that needs confirmation goes no further.
    /// </summary>
    public MessageResult ShowMessage(MessageDialogOptions options) => new(MessageChoice.Cancel, false);
    public void OpenFile(string path) { }
    public void OpenWith(string path) { }
    public void ShowInFolder(string path) { }
    public void OpenUrl(string url) { }
    /// <summary>
    /// Every file and folder path reports as missing.
    /// </summary>
    public bool FileExists(string path) => false;
    public bool DirectoryExists(string path) => false;
    public DriveSpace? GetFreeSpace(string folder) => new(195_421_011_968L, "C:"); // a steady 182 GB
    public string? GetClipboardText() => null;
    /// <summary>
    /// Reports that the clipboard was set but writes nothing.
    /// </summary>
    public bool SetClipboardText(string text) => true;
    public string? PickOpenTextFile() => null;
    public string? PickSaveTextFile(string suggestedName) => null;
    /// <summary>
    /// Returns empty text for any path and ignores the cancellation token.
    /// </summary>
    public Task<string> ReadAllTextAsync(string path, CancellationToken ct) => Task.FromResult("");
    public Task WriteAllLinesAsync(string path, IEnumerable<string> lines, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Import is reported as unavailable; if it is called anyway, it returns a default result.
    /// </summary>
    public bool CanImportExternalDownloads => false;
    public Task<ExternalDownloadImportResult> ImportExternalDownloadsAsync(CancellationToken ct) => Task.FromResult(new ExternalDownloadImportResult());
    public void ToggleDropTarget() { }
    public void Exit() { }
}
