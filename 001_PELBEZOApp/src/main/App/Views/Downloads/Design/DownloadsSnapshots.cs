/*
 * Builds every registered design-time snapshot of the downloads windows from fake data, keyed by
 * name and given a layout width. The All table pairs each name with a factory. Register wraps each
 * factory with Pinned and hands it to SnapshotRegistry. Each factory builds a fresh
 * PreviewDownloadsServices, seeds it with sample items or canned answers, and drives the view
 * model into one state, such as a failed accept, a finished probe or a started verify, before the
 * window is built. So the window opens already showing that state.
 */
using System.Windows;
using Pelbezo.App.DesignTools;
using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Views.Downloads.Design;

internal static class DownloadsSnapshots
{
    /// <summary>
    /// One fixed digest shared by three scenarios: Properties(2) sets it as the expected checksum,
    /// Checksum sets it for the null, true and false answers, and the "computed" entry passes it as
    /// the string answer.
    /// </summary>
    private const string SampleDigest = "sha256:ac82c5e7610e4bbd7f1d0017f7390a71734819613ad6900ca4648a0677b3a9d6";

    /// <summary>
    /// Entries are delegates, so no window is built until a factory is called. Width is the same
    /// for every entry of one window type, for example 640 for file info and batch. The "long"
    /// entries reuse the same factories wrapped by PseudoLocale.Long. The toomany pattern has two
    /// ranges of 100 and 200 values, giving 20,000 combinations, while the error pattern lacks the
    /// closing bracket of its range.
    /// </summary>
    internal static IReadOnlyList<(string Name, double Width, Func<FrameworkElement> Factory)> All { get; } =
    [
        ("downloads.addurl", 540, AddUrl),
        ("downloads.addurl.advanced", 540, AddUrlAdvanced),
        ("downloads.addurl.invalid", 540, AddUrlInvalid),
        ("downloads.fileinfo.probing", 640, () => FileInfo(FileInfoState.Probing)),
        ("downloads.fileinfo.ready", 640, () => FileInfo(FileInfoState.Ready)),
        ("downloads.fileinfo.duplicate", 640, () => FileInfo(FileInfoState.Duplicate)),
        ("downloads.fileinfo.overwrite", 640, () => FileInfo(FileInfoState.Overwrite)),
        ("downloads.fileinfo.html", 640, () => FileInfo(FileInfoState.Html)),
        ("downloads.fileinfo.error", 640, () => FileInfo(FileInfoState.Error)),
        ("downloads.fileinfo.media", 640, () => FileInfo(FileInfoState.Media)),
        ("downloads.progress", 580, () => Progress(DownloadsSamples.Downloading(), false, 0, false)),
        ("downloads.progress.details", 580, () => Progress(DownloadsSamples.Downloading(), true, 0, false)),
        ("downloads.progress.connecting", 580, () => Progress(DownloadsSamples.Connecting(), false, 0, false)),
        ("downloads.progress.queued", 580, () => Progress(DownloadsSamples.Queued(), false, 0, false)),
        ("downloads.progress.paused", 580, () => Progress(DownloadsSamples.Paused(), true, 0, false)),
        ("downloads.progress.error", 580, () => Progress(DownloadsSamples.Failed(), false, 0, false)),
        ("downloads.progress.signin", 580, () => Progress(DownloadsSamples.BotCheck(), false, 0, false)),
        ("downloads.progress.diskfull", 580, () => Progress(DownloadsSamples.DiskFull(), false, 0, false)),
        ("downloads.progress.components", 580, () => Progress(DownloadsSamples.ComponentMissing(), false, 0, false)),
        ("downloads.progress.processing", 580, () => Progress(DownloadsSamples.Processing(), false, 0, false)),
        ("downloads.progress.limiter", 580, () => Progress(DownloadsSamples.Downloading(), false, 1, false)),
        ("downloads.progress.completion", 580, () => Progress(DownloadsSamples.Downloading(), false, 2, false)),
        ("downloads.progress.power", 580, () => Progress(DownloadsSamples.Downloading(), false, 2, true)),
        ("downloads.complete", 560, () => Complete(DownloadsSamples.Completed())),
        ("downloads.complete.arabic", 560, () => Complete(DownloadsSamples.CompletedArabic())),
        ("downloads.complete.missing", 560, () => Complete(DownloadsSamples.Completed(), missing: true)),
        ("downloads.complete.subtitles", 560, () => Complete(DownloadsSamples.CompletedMissingSubtitles())),
        ("downloads.batch", 640, BatchWildcard),
        ("downloads.batch.brackets", 640, () => BatchPattern("https://images.example.com/gallery/wadi-rum-[001-120].jpg")),
        ("downloads.batch.error", 640, () => BatchPattern("https://images.example.com/gallery/wadi-rum-[001-120.jpg")),
        ("downloads.batch.toomany", 640, () => BatchPattern("https://tiles.example.com/map/[0-99]/[0-199].png")),
        ("downloads.batch.list", 640, BatchList),
        ("downloads.batch.extras", 640, BatchExtras),
        ("downloads.clipboard", 480, Clipboard),
        ("downloads.properties", 600, () => Properties(0)),
        ("downloads.properties.address", 600, () => Properties(1)),
        ("downloads.properties.checksum", 600, () => Properties(2)),
        ("downloads.properties.verifying", 600, () => Checksum(answer: null)),
        ("downloads.properties.match", 600, () => Checksum(answer: true)),
        ("downloads.properties.mismatch", 600, () => Checksum(answer: false)),
        ("downloads.properties.computed", 600, () => Checksum(answer: SampleDigest)),
        ("downloads.refresh", 580, () => Refresh(waiting: false)),
        ("downloads.refresh.waiting", 580, () => Refresh(waiting: true)),
        ("downloads.refresh.rejected", 580, RefreshRejected),
        ("downloads.moverename", 540, MoveRename),
        ("downloads.moverename.invalid", 540, MoveRenameInvalid),
        ("downloads.moverename.busy", 540, MoveRenameBusy),
        ("downloads.speedlimit", 440, () => SpeedLimit(512L * 1024)),
        ("downloads.speedlimit.unlimited", 440, () => SpeedLimit(0)),
        ("downloads.category", 480, CategoryEditor),
        ("downloads.power", 440, PowerCountdown),
        ("downloads.long.addurl", 540, PseudoLocale.Long(AddUrlAdvanced)),
        ("downloads.long.fileinfo", 640, PseudoLocale.Long(() => FileInfo(FileInfoState.Duplicate))),
        ("downloads.long.progress", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.Downloading(), true, 0, false))),
        ("downloads.long.limiter", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.Downloading(), false, 1, false))),
        ("downloads.long.completion", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.Downloading(), false, 2, false))),
        ("downloads.long.complete", 560, PseudoLocale.Long(() => Complete(DownloadsSamples.Completed()))),
        ("downloads.long.batch", 640, PseudoLocale.Long(BatchWildcard)),
        ("downloads.long.properties", 600, PseudoLocale.Long(() => Properties(0))),
        ("downloads.long.address", 600, PseudoLocale.Long(() => Properties(1))),
        ("downloads.long.refresh", 580, PseudoLocale.Long(() => Refresh(waiting: false))),
        ("downloads.long.moverename", 540, PseudoLocale.Long(() => MoveRename())),
        ("downloads.long.speedlimit", 440, PseudoLocale.Long(() => SpeedLimit(512L * 1024))),
        ("downloads.long.clipboard", 480, PseudoLocale.Long(Clipboard)),
        ("downloads.long.category", 480, PseudoLocale.Long(CategoryEditor)),
        ("downloads.long.fileinfo.html", 640, PseudoLocale.Long(() => FileInfo(FileInfoState.Html))),
        ("downloads.long.fileinfo.error", 640, PseudoLocale.Long(() => FileInfo(FileInfoState.Error))),
        ("downloads.long.progress.queued", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.Queued(), false, 0, false))),
        ("downloads.long.progress.error", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.Failed(), false, 0, false))),
        ("downloads.long.progress.signin", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.BotCheck(), false, 0, false))),
        ("downloads.long.progress.components", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.ComponentMissing(), false, 0, false))),
        ("downloads.long.progress.power", 580, PseudoLocale.Long(() => Progress(DownloadsSamples.Downloading(), false, 2, true))),
        ("downloads.long.refresh.waiting", 580, PseudoLocale.Long(() => Refresh(waiting: true))),
        ("downloads.long.complete.subtitles", 560, PseudoLocale.Long(() => Complete(DownloadsSamples.CompletedMissingSubtitles()))),
        ("downloads.long.complete.missing", 560, PseudoLocale.Long(() => Complete(DownloadsSamples.Completed(), missing: true))),
        ("downloads.long.moverename.busy", 540, PseudoLocale.Long(MoveRenameBusy)),
        ("downloads.long.batch.extras", 640, PseudoLocale.Long(BatchExtras)),
    ];

    [SnapshotProvider]
    internal static void Register()
    {
        // Every entry gets the same two trailing arguments, 160 and true; only name, factory and
        // width vary per entry.
        foreach ((string name, double width, Func<FrameworkElement> factory) in All)
            SnapshotRegistry.Register(name, Pinned(factory), width, 160, true);
    }

    /// <summary>
    /// Returns a new delegate rather than a built element, so the factory still runs once per call
    /// and each call gets a fresh window.
    /// </summary>
    internal static Func<FrameworkElement> Pinned(Func<FrameworkElement> factory) =>
        () =>
        {
            FrameworkElement element = factory();
            // Only Window results go through SnapshotActivation.Pin; plain elements are returned
            // untouched.
            return element is Window window ? SnapshotActivation.Pin(window) : element;
        };

    /// <summary>
    /// Selects which setup branch FileInfo runs; each value maps to one fileinfo entry in All.
    /// </summary>
    private enum FileInfoState
    {
        Probing,
        Ready,
        Duplicate,
        Overwrite,
        Html,
        Error,
        Media
    }

    private static AddUrlWindow AddUrl()
    {
        // The view model receives a null address here, so the only address present comes from the
        // fake clipboard text.
        PreviewDownloadsServices services = new() { ClipboardText = "https://download.blender.org/release/Blender4.5/blender-4.5.3-windows-x64.zip" };
        AddUrlViewModel model = new(services, null);
        return new AddUrlWindow(model, services);
    }

    private static AddUrlWindow AddUrlAdvanced()
    {
        PreviewDownloadsServices services = new();
        // The address goes in through the constructor while the advanced fields are set by the
        // initializer, so they are all in place before TryAccept runs below.
        AddUrlViewModel model = new(services, "https://files.example-studio.com/private/brand-assets-2026.zip")
        {
            IsAdvancedExpanded = true,
            Referrer = "example-studio.com/clients",
            Cookies = "session=7f3a9c21; consent=yes",
            UseAuthorization = true,
            UserName = "rowan"
        };
        // Accept is tried before the window is built, so the window opens with whatever state the
        // view model holds after that attempt.
        model.TryAccept();
        return new AddUrlWindow(model, services);
    }

    private static AddUrlWindow AddUrlInvalid()
    {
        PreviewDownloadsServices services = new();
        // The scheme is written "htps//", without a colon and with a misspelling, and TryAccept
        // runs on it before the window exists.
        AddUrlViewModel model = new(services, "htps//download.blender.org/release/blender-4.5.3.zip");
        model.TryAccept();
        return new AddUrlWindow(model, services);
    }

    private static FileInfoWindow FileInfo(FileInfoState state)
    {
        PreviewDownloadsServices services = new();
        // Shared base request that the Html, Error and Media branches partly overwrite. Ready and
        // Duplicate keep this address.
        var request = new NewDownloadRequest
        {
            Url = "https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso",
            Referrer = "https://ubuntu.com/download/desktop",
            Source = "browser"
        };

        // Probing has no case, so Probe keeps whatever default the preview services hold and the
        // request stays unchanged.
        switch (state)
        {
            case FileInfoState.Ready:
                services.Probe = _ => DownloadsSamples.Probe("https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso",
                    "ubuntu-24.04.3-desktop-amd64.iso", 6_345_887_744, true, "application/octet-stream");
                request.Description = "Ubuntu 24.04.3 LTS — desktop image";
                break;
            // Duplicate and Overwrite share setup: the probed file name also appears in
            // ExistingFiles. Overwrite differs only by the command run after probing.
            case FileInfoState.Duplicate:
            case FileInfoState.Overwrite:
                services.Probe = _ => DownloadsSamples.Probe("https://releases.ubuntu.com/24.04.3/ubuntu-24.04.3-desktop-amd64.iso",
                    "ubuntu-24.04.3-desktop-amd64.iso", 6_345_887_744, true, "application/octet-stream");
                services.ExistingFiles.Add(@"C:\Users\Rowan\Downloads\Compressed\ubuntu-24.04.3-desktop-amd64.iso");
                break;
            case FileInfoState.Html:
                request.Url = "https://www.example.com/downloads/get?id=4172";
                // The lambda reads request.Url when the probe runs, which is after the assignment
                // above, so it sees the html address.
                services.Probe = _ => DownloadsSamples.Probe(request.Url, "get.html", 48_213, false, "text/html; charset=utf-8");
                break;
            case FileInfoState.Error:
                request.Url = "https://cdn.example.com/files/Adobe_Express_Installer.zip?token=expired";
                // The probe delegate throws instead of returning, so StartProbe meets a failure
                // for this state.
                services.Probe = _ => throw DownloadsSamples.ProbeFailure();
                break;
            // No probe delegate is set here; size, kind and media details come from the request
            // itself, with KnownSize 412,316,860.
            case FileInfoState.Media:
                request.Url = "https://www.youtube.com/watch?v=Jk4Rb0yZ2qE";
                request.Kind = DownloadKind.Video;
                request.KnownSize = 412_316_860;
                request.Media = new MediaRequest
                {
                    PageUrl = request.Url,
                    Title = "Interview: Part 1? | The Making of “Wadi Rum”",
                    Container = "mp4",
                    QualityLabel = "1080p · MP4"
                };
                break;
        }

        // The callback passed here ignores its two arguments and returns a completed task.
        FileInfoViewModel model = new(services, request, (_, _) => Task.CompletedTask,
            FileInfoViewModel.RunInline);
        // Probing starts before the window is constructed, and the overwrite command runs only
        // after that, so the order of these calls matters.
        model.StartProbe();
        if (state == FileInfoState.Overwrite)
            model.OverwriteCommand.Execute(null);
        return new FileInfoWindow(model, services);
    }

    /// <summary>
    /// All callers in All pass tab and power explicitly even though both have defaults. Tab is used
    /// directly as the window's tab index.
    /// </summary>
    private static ProgressWindow Progress(DownloadItem item, bool details, int tab = 0, bool power = false)
    {
        PreviewDownloadsServices services = new();
        // The item must be in the services before the coordinator and view model are built, since
        // the view model is looked up by item.Id.
        services.Add(item);
        CompletionCoordinator coordinator = new(services, new PreviewCompletionUi());
        ProgressViewModel model = new(services, coordinator, item.Id);
        if (power)
            model.SelectedPowerOption = model.PowerOptions.First(o => o.Action == CompletionAction.Shutdown);
        // Only items in these three states get a speed history; other states leave SpeedHistory
        // empty.
        if (item.Status is DownloadStatus.Downloading or DownloadStatus.Connecting or DownloadStatus.Merging)
        {
            // Seven samples come from the item's own speed when downloading, otherwise from a
            // fixed 3,250,585.6.
            model.SpeedHistory.AddRange(DownloadsSamples.SpeedSamples(
                item.Status == DownloadStatus.Downloading ? item.Speed : 3_250_585.6, 7));
            // Connecting or Merging items get eight zeros after the seven samples, so the history
            // holds 15 values and ends at zero.
            if (item.Status != DownloadStatus.Downloading)
                model.SpeedHistory.AddRange(Enumerable.Repeat(0d, 8));
        }

        model.IsDetailsVisible = details;
        // This is a static member, set before the window is constructed; it applies beyond this
        // one model.
        ProgressViewModel.DetailsOpenByDefault = false;
        ProgressWindow window = new(model);
        window.Tabs.SelectedIndex = tab;
        // The coordinator is created per window and disposed only when that window closes.
        window.Closed += (_, _) => coordinator.Dispose();
        return window;
    }

    private static CompleteWindow Complete(DownloadItem item, bool missing = false)
    {
        PreviewDownloadsServices services = new();
        services.Add(item);
        // The item's FullPath is recorded as missing, so the same completed sample is shown with
        // an absent file.
        if (missing)
            services.MissingFiles.Add(item.FullPath);
        return new CompleteWindow(new CompleteViewModel(services, item), services);
    }

    private static BatchWindow BatchWildcard()
    {
        PreviewDownloadsServices services = new();
        // The address uses a * wildcard, with range bounds 1 to 120 and Digits 3 set on the model.
        BatchViewModel model = new(services, "https://images.example.com/gallery/wadi-rum-*.jpg",
            FileInfoViewModel.RunInline)
        {
            RangeFrom = 1,
            RangeTo = 120,
            Digits = 3
        };
        return new BatchWindow(model, services);
    }

    private static BatchWindow BatchPattern(string pattern)
    {
        PreviewDownloadsServices services = new();
        // No initial text is given; pattern mode and pattern text come only from the initializer.
        BatchViewModel model = new(services, null, FileInfoViewModel.RunInline)
        {
            IsPatternMode = true,
            PatternText = pattern
        };
        return new BatchWindow(model, services);
    }

    private static BatchWindow BatchExtras()
    {
        PreviewDownloadsServices services = new();
        BatchViewModel model = new(services, "https://members.example-photo.com/albums/2026/wadi-rum-[01-48].jpg",
            FileInfoViewModel.RunInline)
        {
            Extras =
            {
                IsExpanded = true,
                Referrer = "https://members.example-photo.com/albums/2026",
                UseAuthorization = true,
                UserName = "rowan"
            }
        };
        return new BatchWindow(model, services);
    }

    private static BatchWindow BatchList()
    {
        PreviewDownloadsServices services = new();
        // The lines are joined with '\n'. The third line is plain text, not an address, and the
        // last address is percent-encoded.
        string urls = string.Join('\n',
            "https://download.blender.org/release/Blender4.5/blender-4.5.3-windows-x64.zip",
            "https://nodejs.org/dist/v24.11.0/node-v24.11.0-x64.msi",
            "see the mirror list below",
            "https://builds.dotnet.microsoft.com/dotnet/Sdk/10.0.402/dotnet-sdk-10.0.402-win-x64.exe",
            "https://media.example-university.edu/ai/%D9%85%D8%AD%D8%A7%D8%B6%D8%B1%D8%A9-03.mkv");
        BatchViewModel model = new(services, urls, FileInfoViewModel.RunInline)
        {
            Folder = @"C:\Users\Rowan\Downloads\Batch"
        };
        return new BatchWindow(model, services);
    }

    private static ClipboardPromptWindow Clipboard()
    {
        PreviewDownloadsServices services = new();
        ClipboardPromptViewModel model = new(services,
            "https://download.blender.org/release/Blender4.5/blender-4.5.3-windows-x64.zip");
        return new ClipboardPromptWindow(model, services);
    }

    private static PropertiesWindow Properties(int tab)
    {
        PreviewDownloadsServices services = new();
        // The tab index also picks the scenario: 2 uses a completed item, while 0 and 1 use a
        // downloading one.
        DownloadItem item = tab == 2
            ? DownloadsSamples.Completed()
            : DownloadsSamples.Downloading();
        if (tab == 1)
        {
            item.Cookies = "session=7f3a9c21; consent=yes";
            // Tab 1 adds cookies and an Authorization header built by
            // DownloadUrl.BasicAuthorization.
            item.Headers = new Dictionary<string, string>
            {
                ["Authorization"] = DownloadUrl.BasicAuthorization("rowan", "preview")
            };
        }

        services.Add(item);
        PropertiesViewModel model = new(services, item);
        // The expected checksum is set only for the checksum tab, after the model is built from
        // the item.
        if (tab == 2)
            model.Checksum = SampleDigest;
        PropertiesWindow window = new(model, services);
        window.Tabs.SelectedIndex = tab;
        return window;
    }

    private static PropertiesWindow Checksum(object? answer)
    {
        // The answer is handed to the fake services as ChecksumAnswer: null, true, false or a
        // digest string.
        PreviewDownloadsServices services = new() { ChecksumAnswer = answer };
        DownloadItem item = services.Add(DownloadsSamples.Completed());
        PropertiesViewModel model = new(services, item);
        // For a string answer the expected checksum is left unset; for the others it is filled
        // with SampleDigest before verifying.
        if (answer is not string)
            model.Checksum = SampleDigest;
        // The returned task is not awaited, so the window is built with whatever state
        // verification reached by then.
        model.VerifyCommand.ExecuteAsync(null);
        PropertiesWindow window = new(model, services);
        // Tab 2 is selected in every checksum variant.
        window.Tabs.SelectedIndex = 2;
        return window;
    }

    private static RefreshAddressWindow Refresh(bool waiting)
    {
        PreviewDownloadsServices services = new()
        {
            ClipboardText = waiting ? null : "https://cdn.example.com/files/Adobe_Express_Installer.zip?token=f81c2d7a90"
        };
        DownloadItem item = services.Add(DownloadsSamples.Failed());
        RefreshAddressViewModel model = new(services, item);
        if (waiting)
            model.WaitCommand.ExecuteAsync(null);
        return new RefreshAddressWindow(model, services);
    }

    private static RefreshAddressWindow RefreshRejected()
    {
        PreviewDownloadsServices services = new()
        {
            RejectNewAddress = true,
            ClipboardText = "https://www.example.com/express/download"
        };
        DownloadItem item = services.Add(DownloadsSamples.Failed());
        RefreshAddressViewModel model = new(services, item);
        model.TryApply();
        return new RefreshAddressWindow(model, services);
    }

    private static MoveRenameWindow MoveRename()
    {
        PreviewDownloadsServices services = new();
        DownloadItem item = services.Add(DownloadsSamples.Completed());
        // Only Folder is overridden; the file name stays as the view model sets it from the item.
        MoveRenameViewModel model = new(services, item, FileInfoViewModel.RunInline)
        {
            Folder = @"D:\Software\Installers"
        };
        return new MoveRenameWindow(model, services);
    }

    private static MoveRenameWindow MoveRenameInvalid()
    {
        PreviewDownloadsServices services = new();
        DownloadItem item = services.Add(DownloadsSamples.Completed());
        MoveRenameViewModel model = new(services, item, FileInfoViewModel.RunInline)
        {
            FileName = "SumatraPDF:3.5.2?.exe",
            Folder = "Installers"
        };
        return new MoveRenameWindow(model, services);
    }

    private static MoveRenameWindow MoveRenameBusy()
    {
        PreviewDownloadsServices services = new();
        // Uses the Processing sample instead of a completed one, unlike the other two move and
        // rename scenarios.
        DownloadItem item = DownloadsSamples.Processing();
        services.Add(item);
        MoveRenameViewModel model = new(services, item, FileInfoViewModel.RunInline)
        {
            Folder = @"D:\Videos\Travel"
        };
        return new MoveRenameWindow(model, services);
    }

    private static SpeedLimitWindow SpeedLimit(long current) =>
        new(new SpeedLimitViewModel(current));

    private static CategoryEditorWindow CategoryEditor()
    {
        PreviewDownloadsServices services = new();
        // The constructor gets "psd", while Extensions holds a space-separated list that also
        // contains psd.
        CategoryEditorViewModel model = new(services, "psd")
        {
            Name = "Design files",
            Extensions = "psd ai fig sketch"
        };
        return new CategoryEditorWindow(model);
    }

    private static PowerCountdownWindow PowerCountdown()
    {
        // The timer is not started, so the countdown only moves when Step is called.
        PowerCountdownViewModel model = new(CompletionAction.Shutdown, PowerCountdownViewModel.DefaultSeconds, startTimer: false);
        // Three manual steps move the countdown three steps away from DefaultSeconds, the same way
        // on every build.
        for (int i = 0; i < 3; i++)
            model.Step();
        return new PowerCountdownWindow(model);
    }
}
