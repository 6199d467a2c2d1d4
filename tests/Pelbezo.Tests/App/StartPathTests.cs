using System.Text.Json.Nodes;
using Pelbezo.App.Services.Integration;
using Pelbezo.App.Views.Common;
using Pelbezo.Core;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.Core.Storage;
using Pelbezo.Tests.Downloads;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>The App's start path where it touches no WPF type: launch switches, the headless UI, and a command line's
/// downloads going through the download flow on the core services.</summary>
public sealed class StartPathTests : DownloadTestBase
{
    private HeadlessAppUi? _ui;
    private QueueManager? _queues;

    private string HeadlessFile => Path.Combine(DataDir, "logs", "headless-ui.jsonl");

    // As AppRuntime names it under PELBEZO_HEADLESS.
    private HeadlessAppUi Ui => _ui ??= new HeadlessAppUi(HeadlessFile);

    private DownloadFlowCore Flow(CoreServices core)
    {
        _queues ??= new QueueManager(core.Downloads, core.Settings);
        return new(core.Downloads, _queues, core.License, core.Media, core.Settings, Ui, core.Paths, () => null);
    }

    private List<JsonObject> HeadlessLines() =>
        File.Exists(HeadlessFile) ? [.. File.ReadAllLines(HeadlessFile).Select(l => JsonNode.Parse(l)!.AsObject())] : [];

    [Theory]
    [InlineData("--register-host|--unregister-host", null, true, false, null, false, "")]
    [InlineData("--UNREGISTER-HOST|https://a.example/f.zip", "0", false, true, null, false, "https://a.example/f.zip")]
    [InlineData("--test-pipe=PELBEZO.Test.smoke|/q", " TRUE ", false, false, "PELBEZO.Test.smoke", true, "/q")]
    // Only a PELBEZO.Test. name is taken, so a test run never talks to the installed app's pipe.
    [InlineData("--test-pipe=PELBEZO.Ipc|--test-pipe=PELBEZO.Test.a b|x", "1", false, false, null, true, "x")]
    public void Launch_switches(string args, string? headlessVariable, bool register, bool unregister, string? testPipe,
        bool headless, string rest)
    {
        var launch = LaunchOptions.Parse(args.Split('|'), name => name == LaunchOptions.HeadlessVariable ? headlessVariable : null);

        Assert.Equal((register, unregister, testPipe, headless), (launch.RegisterHost, launch.UnregisterHost, launch.TestPipe, launch.Headless));
        Assert.Equal(rest, string.Join('|', launch.Arguments));
        Assert.Equal(testPipe ?? Product.PipeName, launch.PipeName);
        Assert.Equal(testPipe is not null, launch.IsIsolatedTestInstance);
    }

    [Fact]
    public async Task The_headless_ui_records_each_request_and_answers_what_changes_nothing()
    {
        var duplicate = Ui.ShowMessage(null, "Title", "Message", MessageKind.Question, MessageButtons.YesNoCancel,
            yesButton: "Keep both", noButton: "Replace", checkBoxText: "Don't ask again");
        var notice = Ui.ShowMessage(null, "Title", "Done", MessageKind.Info);
        var power = await Ui.ConfirmPowerActionAsync(CompletionAction.Shutdown, "Main", TimeSpan.FromSeconds(60));

        Assert.Equal(new MessageResult(MessageChoice.Cancel, false), duplicate);
        Assert.Equal(MessageChoice.Ok, notice.Choice);
        Assert.False(power);
        Assert.Null(Ui.MainWindow);
        var lines = HeadlessLines();
        Assert.Equal(["ShowMessage", "ShowMessage", "ConfirmPowerAction"], lines.Select(l => (string)l["request"]!));
        Assert.Equal(("Message", "Cancel"), ((string)lines[0]["message"]!, (string)lines[0]["answer"]!));
        Assert.False((bool)lines[2]["answer"]!);
    }

    [Fact]
    public async Task A_command_line_download_is_added_and_downloads_and_a_second_ask_for_it_adds_nothing_headless()
    {
        var body = RangeFileServer.RandomBytes(300_000);
        Server.Serve("/cli.bin", body);
        var url = Server.Url("cli.bin");
        var flow = Flow(Core);

        // As AppRuntime.StartAsync and AddCommandLineDownloadAsync take this process's own command line.
        var launch = LaunchOptions.Parse(["--test-pipe=PELBEZO.Test.cli", "/n", "/d", url, "/q"], _ => "1");
        var line = AppCommandLine.Parse(launch.Arguments);
        Assert.Empty(line.Errors);
        var d = Assert.Single(line.Downloads);
        var item = await flow.AddAsync(d.ToRequest(), null, !d.RequiresConfirmation, d.FromProtocol, null, !d.QuitWhenDone);

        Assert.NotNull(item);
        var done = await WaitForEndAsync(Core, item.Id);
        Assert.Equal(DownloadStatus.Completed, done.Status);
        Assert.Equal(body, await File.ReadAllBytesAsync(done.FullPath));

        // The same address again, this time to be confirmed: nobody can answer "already in the list", so nothing is added.
        var again = AppCommandLine.Parse(["/d", url]).Downloads[0];
        Assert.True(again.RequiresConfirmation);
        Assert.Null(await flow.AddAsync(again.ToRequest(), null, !again.RequiresConfirmation, again.FromProtocol));
        Assert.Single(Core.Downloads.Items);
        var asked = Assert.Single(HeadlessLines(), l => (string)l["request"]! == "ShowMessage");
        Assert.Equal("YesNoCancel", (string)asked["buttons"]!);
    }

    [Fact]
    public async Task An_ended_trial_adds_no_download_and_asks_for_registration()
    {
        var dir = Path.Combine(DataDir, "expired");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "trial.json"),
            $$"""{"firstRunUtc":"{{DateTime.UtcNow.AddDays(-31):O}}","lastSeenUtc":"{{DateTime.UtcNow.AddDays(-1):O}}"}""");
        await using var core = await CoreServices.CreateAsync(new AppPaths(dir));
        Server.Serve("/blocked.bin", RangeFileServer.RandomBytes(1000));

        var item = await Flow(core).AddAsync(new NewDownloadRequest { Url = Server.Url("blocked.bin") }, null, silent: true);

        Assert.Null(item);
        Assert.Empty(core.Downloads.Items);
        Assert.Equal("ShowRegistration", (string)Assert.Single(HeadlessLines())["request"]!);
        Assert.Equal(0, Server.Gets("blocked.bin"));
    }
}
