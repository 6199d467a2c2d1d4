/*
 * Checks how AppCommandLine.Parse turns program arguments into downloads and line-wide flags. The
 * tests cover which download a per-download switch attaches to, how "pelbezo:" protocol links are
 * decoded, and that anything it cannot understand lands in Errors instead of throwing. One case
 * first runs the arguments through LaunchOptions.Parse, as a real start would.
 */
using Pelbezo.App.Services.Integration;
using Pelbezo.Core.Integration;

namespace Pelbezo.Tests.Integration;

public sealed class CommandLineTests
{
    [Fact]
    public void Download_switches_apply_to_the_download_they_sit_with()
    {
        // "/n" and the "/p", "/f" and "/q" between the first two addresses belong to the first
        // download, while "/h" after the second address belongs to the second. "/s" and "--tray"
        // set line-wide flags.
        var line = AppCommandLine.Parse(["/n", "/d", "https://a.example/one.zip", "/p", @"C:\Downloads", "/f", "renamed.zip", "/q",
            "https://b.example/two.iso", "/h", "/s", "--tray"]);

        Assert.Empty(line.Errors);
        Assert.True(line.StartQueue);
        Assert.True(line.Tray);
        Assert.False(line.Exit);
        Assert.False(line.IsEmpty);
        Assert.Equal(2, line.Downloads.Count);
        var (one, two) = (line.Downloads[0], line.Downloads[1]);
        Assert.False(one.RequiresConfirmation);
        Assert.True(one.QuitWhenDone);
        Assert.False(one.HangUp);
        var request = one.ToRequest();
        Assert.Equal(("https://a.example/one.zip", @"C:\Downloads", "renamed.zip"), (request.Url, request.SaveDirectory, request.FileName));
        Assert.True(two.RequiresConfirmation);
        Assert.True(two.HangUp);
        Assert.False(two.QuitWhenDone);
        Assert.False(two.FromProtocol);
    }

    /// <summary>
    /// Three link shapes: a plain prefix, a percent-encoded address after "//", and a "download"
    /// query carrying url and referrer.
    /// </summary>
    [Theory]
    [InlineData("pelbezo:https://a.example/f.zip", "https://a.example/f.zip", null)]
    [InlineData("pelbezo://https%3A%2F%2Fa.example%2Ff%20g.zip", "https://a.example/f g.zip", null)]
    [InlineData("pelbezo://download?url=https%3A%2F%2Fa.example%2Ff.zip&referrer=https%3A%2F%2Fa.example%2F", "https://a.example/f.zip", "https://a.example/")]
    public void A_pelbezo_link_adds_its_download_and_always_asks(string link, string url, string? referrer)
    {
        // As the program starts: the launch options pass a protocol launch on untouched.
        var launch = LaunchOptions.Parse(["--protocol", link, "/n", "/q", "--register-host"], _ => null);
        // "--register-host" after a protocol link is not taken as a switch.
        Assert.False(launch.RegisterHost);
        var line = AppCommandLine.Parse(launch.Arguments);

        var download = Assert.Single(line.Downloads);
        Assert.Equal((url, referrer), (download.Url, download.Referrer));
        Assert.True(download.FromProtocol);
        Assert.True(download.RequiresConfirmation);
        Assert.False(download.QuitWhenDone);
        // The three switches after the link are reported as errors and none takes effect: the
        // download still asks for confirmation and does not quit when done.
        Assert.Equal(3, line.Errors.Count);
    }

    /// <summary>
    /// A slash-led argument that looks like a path is told apart from an unknown switch, and "/q"
    /// with no address has no download to apply to.
    /// </summary>
    [Theory]
    [InlineData("/d", "/d needs a value")]
    [InlineData("/x", "Unknown switch '/x'")]
    [InlineData("notaurl", "'notaurl' is not a web address")]
    [InlineData("/home/user/file.zip", "is a local path")]
    [InlineData("/q", "need a download")]
    [InlineData("pelbezo:nothing", "holds no web address")]
    public void What_cannot_be_understood_is_collected_not_thrown(string arg, string error)
    {
        var line = AppCommandLine.Parse([arg]);

        Assert.Contains(line.Errors, e => e.Contains(error));
        Assert.Empty(line.Downloads);
        Assert.True(line.IsEmpty);
    }

    [Fact]
    public void Exit_and_an_empty_line()
    {
        Assert.True(AppCommandLine.Parse(["--exit"]).Exit);
        Assert.True(AppCommandLine.Parse(["/exit"]).Exit);
        // Both spellings of exit are accepted, and no arguments at all gives an empty line.
        Assert.True(AppCommandLine.Parse([]).IsEmpty);
    }
}
