/*
 * Checks the parts of the App's start that draw nothing, each against the fresh data folder and
 * file server that DownloadTestBase gives every test. Launch switches are parsed from a '|'-joined
 * string with an injected environment lookup. The headless UI writes one JSON object per line to a
 * log that HeadlessLines reads back. The cookie sweep runs twice over the same folder, first with
 * a start-time cutoff and then without one. A command-line download goes from LaunchOptions
 * through AppCommandLine into DownloadFlowCore with the headless UI, whose log then shows what was
 * asked.
 */
using System.Text.Json.Nodes;
using Pelbezo.App.Services.Integration;
using Pelbezo.Core;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.Tests.Downloads;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.App;

/// <summary>The App's start where nothing is drawn: the launch switches, the headless UI, a command line's
/// downloads and the cookie sweep.</summary>
public sealed class StartPathTests : DownloadTestBase
{
    /// <summary>
    /// Built on first use by Ui, so a test that never touches the headless UI never constructs it.
    /// </summary>
    private HeadlessAppUi? _ui;

    private string HeadlessFile => Path.Combine(DataDir, "logs", "headless-ui.jsonl");

    // As AppRuntime names it under PELBEZO_HEADLESS.
    private HeadlessAppUi Ui => _ui ??= new HeadlessAppUi(HeadlessFile);

    /// <summary>
    /// A missing log means nothing was recorded, so this gives an empty list instead of throwing;
    /// every line present must parse as a JSON object.
    /// </summary>
    private List<JsonObject> HeadlessLines() =>
        File.Exists(HeadlessFile) ? [.. File.ReadAllLines(HeadlessFile).Select(l => JsonNode.Parse(l)!.AsObject())] : [];

    /// <summary>
    /// Rows: both host switches with no headless value; a switch in capitals still counts, "0" is
    /// not headless and the address is left over; " TRUE " with spaces counts as headless; a
    /// non-test pipe name and a name with a space are both refused, yet both switches are still
    /// removed from the arguments.
    /// </summary>
    [Theory]
    [InlineData("--register-host|--unregister-host", null, true, false, null, false, "")]
    [InlineData("--UNREGISTER-HOST|https://a.example/f.zip", "0", false, true, null, false, "https://a.example/f.zip")]
    [InlineData("--test-pipe=PELBEZO.Test.smoke|/q", " TRUE ", false, false, "PELBEZO.Test.smoke", true, "/q")]
    // Only a PELBEZO.Test. name is taken, so a test run never talks to the installed app's pipe.
    [InlineData("--test-pipe=PELBEZO.Ipc|--test-pipe=PELBEZO.Test.a b|x", "1", false, false, null, true, "x")]
    public void Launch_switches(string args, string? headlessVariable, bool register, bool unregister, string? testPipe,
        bool headless, string rest)
    {
        // The lookup answers only for LaunchOptions.HeadlessVariable and gives null for any other
        // name, so the row's value is the only environment the parser sees.
        var launch = LaunchOptions.Parse(args.Split('|'), name => name == LaunchOptions.HeadlessVariable ? headlessVariable : null);

        Assert.Equal((register, unregister, testPipe, headless), (launch.RegisterHost, launch.UnregisterHost, launch.TestPipe, launch.Headless));
        Assert.Equal(rest, string.Join('|', launch.Arguments));
        // With no accepted test pipe the name falls back to Product.PipeName, and the instance
        // counts as isolated exactly when a test pipe was taken.
        Assert.Equal(testPipe ?? Product.PipeName, launch.PipeName);
        Assert.Equal(testPipe is not null, launch.IsIsolatedTestInstance);
    }

    [Fact]
    public async Task The_headless_ui_records_each_request_and_answers_what_changes_nothing()
    {
        // Both questions are answered no, the answer that leaves everything as it was, and each
        // call adds one log line in call order.
        var take = Ui.AskClipboardUrl("https://a.example/f.zip");
        var power = await Ui.ConfirmPowerActionAsync(CompletionAction.Shutdown, "Main", TimeSpan.FromSeconds(60));
        Ui.ShowToastFailed(Guid.Empty);

        Assert.False(take);
        Assert.False(power);
        var lines = HeadlessLines();
        Assert.Equal(["AskClipboardUrl", "ConfirmPowerAction", "ShowToastFailed"], lines.Select(l => (string)l["request"]!));
        Assert.Equal("https://a.example/f.zip", (string)lines[0]["url"]!);
        // The power line records the action by its enum name together with the answer the headless
        // UI gave.
        Assert.Equal(("Shutdown", false), ((string)lines[1]["action"]!, (bool)lines[1]["answer"]!));
    }

    private string WriteCookies(string name, DateTime writtenUtc)
    {
        // Creates the cookies folder when needed and back-dates the file, because the sweep's
        // cutoff compares against the last write time.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(DataDir, "cookies")).FullName, name);
        File.WriteAllText(path, "# Netscape HTTP Cookie File");
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }

    // The cookie sweep AppRuntime runs after start-up and again at shutdown.
    [Fact]
    public void The_sweep_keeps_the_cookie_files_a_download_uses_and_those_written_after_the_start()
    {
        // The start is a minute ago, the old files are an hour before it, and the fresh one is 30
        // seconds after it.
        var started = DateTime.UtcNow.AddMinutes(-1);
        var old = started.AddHours(-1);
        var used = WriteCookies("cookies-picker-used.txt", old);
        var usedTmp = WriteCookies("cookies-picker-used.txt.tmp", old);
        WriteCookies("cookies-page-orphan.txt", old);
        var fresh = WriteCookies("cookies-picker-fresh.txt", started.AddSeconds(30));
        var other = WriteCookies("notes.txt", old);
        // Only cookies-picker-used.txt is referenced by a download.
        var items = new[] { new DownloadItem { Media = new MediaRequest { CookiesFile = used } } };

        // Exactly one file goes: the old, unreferenced orphan. The used file and its .tmp stay,
        // the fresh file is newer than the cutoff, and notes.txt is kept, so the sweep does not
        // empty the whole folder.
        Assert.Equal(1, PickerCookieFiles.Sweep(Path.Combine(DataDir, "cookies"), items, started));
        Assert.Equal(new[] { fresh, other, used, usedTmp }.Order(), Directory.GetFiles(Path.Combine(DataDir, "cookies")).Order());

        // At shutdown there is no cutoff: only what a download still uses stays.
        Assert.Equal(1, PickerCookieFiles.Sweep(Path.Combine(DataDir, "cookies"), items));
        Assert.Equal(new[] { other, used, usedTmp }.Order(), Directory.GetFiles(Path.Combine(DataDir, "cookies")).Order());
    }

    [Fact]
    public async Task A_download_left_on_the_command_line_is_added_without_asking_and_downloads()
    {
        var body = RangeFileServer.RandomBytes(100_000);
        Server.Serve("/f.bin", body);
        // LaunchOptions takes the test-pipe switch and leaves "/d", the address and "/n" for
        // AppCommandLine, which must yield exactly one download.
        var launch = LaunchOptions.Parse(["--test-pipe=PELBEZO.Test.cli", "/d", Server.Url("f.bin"), "/n"], _ => null);
        var d = Assert.Single(AppCommandLine.Parse(launch.Arguments).Downloads);

        // As AppRuntime.HandleCommandLine's AddCommandLineDownloadAsync hands it to the download flow.
        var flow = new DownloadFlowCore(Core.Downloads, Core.Queues, Core.License, Core.Media, Core.Settings, Ui,
            Core.Paths, () => null);
        // The confirmation flag comes from RequiresConfirmation; the log check below shows no
        // question was asked.
        var item = await flow.AddAsync(d.ToRequest(), Ui.MainWindow, !d.RequiresConfirmation, d.FromProtocol);

        // item! assumes AddAsync returned an item rather than null.
        var done = await WaitForEndAsync(Core, item!.Id);
        Assert.Equal(body, await File.ReadAllBytesAsync(done.FullPath));
        // ShowProgress is the only request, so no confirmation dialog was requested.
        Assert.Equal(["ShowProgress"], HeadlessLines().Select(l => (string)l["request"]!));
    }
}
