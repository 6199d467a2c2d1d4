using Pelbezo.App;
using Pelbezo.App.Services;
using Pelbezo.App.Services.Integration;
using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Tests.Downloads;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>
/// What happens when downloads finish, wired as AppRuntime wires it over the core services and the headless UI:
/// the notification router (toasts, and the exit a /q command line asked for), the completion coordinator behind
/// the Complete dialog, and the clipboard monitor's choice of which copied text to offer.
/// </summary>
public sealed class CompletionTests : DownloadTestBase
{
    private string HeadlessFile => Path.Combine(DataDir, "logs", "headless-ui.jsonl");

    private string[] Recorded() => File.Exists(HeadlessFile) ? File.ReadAllLines(HeadlessFile) : [];

    [Fact]
    public async Task A_quit_when_done_download_exits_the_app_once_it_finishes_and_a_plain_one_gets_a_toast()
    {
        Server.Serve("/plain.bin", RangeFileServer.RandomBytes(50_000));
        Server.Serve("/quit.bin", RangeFileServer.RandomBytes(200_000, seed: 2), bytesPerSecond: 400_000);
        var ui = new HeadlessAppUi(HeadlessFile);
        var dispatcher = new InlineUiDispatcher();
        var exits = 0;
        using var router = new NotificationRouter(Core.Downloads, Core.Settings, ui, dispatcher,
            () => { Interlocked.Increment(ref exits); return Task.CompletedTask; });
        var state = new AppState();
        var flow = new DownloadFlowCore(Core.Downloads, Core.Queues, Core.License, Core.Media, Core.Settings, ui,
            Core.Paths, () => state.CookieProvider);

        // As AppRuntime.HandleCommandLine runs a command line of its own: the batch is announced, each /q download
        // registers before it starts, and the registration is finished afterwards.
        var line = AppCommandLine.Parse(["/n", "/d", Server.Url("plain.bin"), "/n", "/d", Server.Url("quit.bin"), "/q"]);
        router.BeginQuitWhenDoneBatch(line.Downloads.Count(d => d.QuitWhenDone));
        var added = new List<DownloadItem>();
        foreach (var download in line.Downloads)
        {
            added.Add(flow.AddChosen(download.ToRequest(), true, download.QuitWhenDone ? item => router.QuitWhenDone(item.Id) : null)!);
            if (download.QuitWhenDone) router.FinishQuitWhenDoneRegistration();
        }

        await WaitForAsync(Core, added[0].Id, i => i.Status == DownloadStatus.Completed);
        await dispatcher.DrainAsync();
        Assert.Equal(0, exits);
        await WaitForAsync(Core, added[1].Id, i => i.Status == DownloadStatus.Completed);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Volatile.Read(ref exits) == 0 && DateTime.UtcNow < deadline) await Task.Delay(20);
        await dispatcher.DrainAsync();

        Assert.Equal(1, exits);
        var recorded = Recorded();
        Assert.Contains(recorded, l => l.Contains("\"ShowToastCompleted\"") && l.Contains(added[0].Id.ToString()));
        Assert.Contains(recorded, l => l.Contains("\"SuppressCompleteDialog\"") && l.Contains(added[1].Id.ToString()));
    }

    [Fact]
    public async Task A_finished_download_opens_the_complete_dialog_as_the_settings_and_its_queue_say()
    {
        Server.Serve("/done.bin", RangeFileServer.RandomBytes(30_000));
        // AppDownloadsServices.Instance is the app's one instance over AppHost.Core; this is its only test.
        AppHost.Core = Core;
        var ui = new CompletionUi();
        using var coordinator = new CompletionCoordinator(AppDownloadsServices.Instance, ui);

        async Task<Guid> FinishAsync(bool showSetting, string? queueId)
        {
            Core.Settings.Current.General.ShowCompleteDialog = showSetting;
            var item = Core.Downloads.Add(new NewDownloadRequest { Url = Server.Url("done.bin"), QueueId = queueId }, start: false, overwrite: true);
            Core.Downloads.Start(item.Id);
            await WaitForAsync(Core, item.Id, i => i.Status == DownloadStatus.Completed);
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!coordinator.IsCompletionHandled(item.Id) && DateTime.UtcNow < deadline) await Task.Delay(20);
            Assert.True(coordinator.IsCompletionHandled(item.Id));
            return item.Id;
        }

        var shown = await FinishAsync(true, null);
        await FinishAsync(false, null);       // the General setting is off
        await FinishAsync(true, "main");      // a queue finishes its own list, not each file

        Assert.Equal([shown], ui.Shown);
    }

    [Theory]
    [InlineData("https://a.example/files/setup.zip", "https://a.example/files/setup.zip")]
    [InlineData("  https://a.example/Movie.MKV\r\n", "https://a.example/Movie.MKV")]
    [InlineData("https://www.youtube.com/watch?v=abc123", "https://www.youtube.com/watch?v=abc123")]
    [InlineData("https://a.example/index.html", null)]  // a page, not a file the capture settings list
    [InlineData("https://a.example/a.zip https://a.example/b.zip", null)]
    [InlineData("some words without a link", null)]
    public void The_clipboard_offers_one_copied_link_to_a_listed_file_type_or_a_media_page(string copied, string? offered)
    {
        var policy = new ClipboardUrlPolicy(Core.Media);

        Assert.Equal(offered, policy.Pick(copied, new CaptureSettings()));
        Assert.Null(policy.Pick(copied + new string(' ', 2048) + ".", new CaptureSettings()));
    }

    /// <summary>The completion windows' side: what the coordinator asked to be shown. Posted work runs at once.</summary>
    private sealed class CompletionUi : ICompletionUi
    {
        public List<Guid> Shown { get; } = [];

        public void Post(Action action) => action();

        public void ShowComplete(Guid downloadId)
        {
            lock (Shown) Shown.Add(downloadId);
        }

        public Task<bool> ConfirmPowerActionAsync(CompletionAction action) => Task.FromResult(false);
    }
}
