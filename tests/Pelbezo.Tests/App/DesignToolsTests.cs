/*
 * Feeds string arrays to SnapshotOptions.TryParse as a design-tools command line, then checks the
 * lists it builds, the defaults it fills in and the ArgumentException message each bad switch
 * raises. It also checks that SnapshotOptions.FileName composes snapshot names. No test shares
 * state with another, since each builds its own arguments.
 */
using Pelbezo.App.DesignTools;

namespace Pelbezo.Tests.App;

/// <summary>
/// The design tools' command line (PELBEZO.exe --snapshot ...): what SnapshotOptions makes of the switches, and the
/// usage errors it raises, which DesignToolsHost writes to its error file with exit code 64. (The host itself starts
/// the App to draw, which WPF cannot do here.)
/// </summary>
public sealed class DesignToolsTests
{
    [Fact]
    public void Snapshot_switches_expand_into_themes_languages_scales_and_a_filter()
    {
        // Values are trimmed, lower-cased and deduplicated in first-seen order: "ar,EN,ar" gives
        // ar then en, and "1, 1.5x,1" gives 1.0 then 1.5, with the x suffix dropped.
        var options = SnapshotOptions.TryParse(
            ["--snapshot", "shots", "--theme", "both", "--lang", "ar,EN,ar", "--scale", "1, 1.5x,1", "--only", "media.*"])!;

        // The output directory comes back as a full path, resolved against the current directory.
        Assert.Equal(Path.GetFullPath("shots"), options.OutputDirectory);
        // The value both expands to light followed by dark.
        Assert.Equal(["light", "dark"], options.Themes);
        Assert.Equal(["ar", "en"], options.Languages);
        Assert.Equal([1.0, 1.5], options.Scales);
        Assert.Equal("media.*", options.Only);
        Assert.Equal("media.video_dark_ar@1.5x.png", SnapshotOptions.FileName("media.video", "dark", "ar", 1.5));
    }

    [Fact]
    public void Without_the_snapshot_switch_there_is_nothing_to_parse_and_defaults_fill_the_rest()
    {
        // Without --snapshot the result is null, even though --theme holds an unknown value, so
        // ordinary launch arguments never raise a usage error.
        Assert.Null(SnapshotOptions.TryParse(["--theme", "nonsense", "https://example.com/file.zip"]));

        // The switch itself matches regardless of case.
        var options = SnapshotOptions.TryParse(["--SNAPSHOT", "out"])!;
        Assert.Equal(["light"], options.Themes);
        Assert.Equal(["en"], options.Languages);
        Assert.Equal([1.0], options.Scales);
        Assert.Null(options.Only);
        // The value all expands to en followed by ar.
        Assert.Equal(["en", "ar"], SnapshotOptions.TryParse(["--snapshot", "out", "--lang", "all"])!.Languages);
    }

    /// <summary>
    /// A switch name in a value position counts as a missing value, so "--theme" after "--snapshot"
    /// is not taken as the directory. Also, 8 is refused as a scale while 1 passes.
    /// </summary>
    [Theory]
    [InlineData("--snapshot requires an output directory", "--snapshot")]
    [InlineData("--snapshot requires an output directory", "--snapshot", "--theme", "dark")]
    [InlineData("--theme requires a value", "--snapshot", "out", "--theme")]
    [InlineData("--theme: unknown value 'sepia'", "--snapshot", "out", "--theme", "light,sepia")]
    [InlineData("--lang: unknown language 'xx'", "--snapshot", "out", "--lang", "en,xx")]
    [InlineData("--scale: 'fast' is not a scale", "--snapshot", "out", "--scale", "fast")]
    [InlineData("--scale: '8' is not a scale", "--snapshot", "out", "--scale", "1,8")]
    [InlineData("--only requires a value", "--snapshot", "out", "--only", "--theme", "dark")]
    public void A_bad_switch_is_a_usage_error_naming_it(string message, params string[] args)
    {
        // Only the start of the message is compared, so text after the naming part may vary.
        var error = Assert.Throws<ArgumentException>(() => SnapshotOptions.TryParse(args));
        Assert.StartsWith(message, error.Message);
    }
}
