using Pelbezo.App.Services.Integration;
using Pelbezo.Core.Models;

namespace Pelbezo.Tests.App;

/// <summary>The cookie sweep AppRuntime runs after start-up and again at shutdown.</summary>
public sealed class HousekeepingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-cookies-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, DateTime writtenUtc)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, "# Netscape HTTP Cookie File");
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }

    [Fact]
    public void The_sweep_keeps_the_cookie_files_a_download_uses_and_those_written_after_the_start()
    {
        var started = DateTime.UtcNow.AddMinutes(-1);
        var old = started.AddHours(-1);
        var used = Write("cookies-picker-used.txt", old);
        var usedTmp = Write("cookies-picker-used.txt.tmp", old);
        Write("cookies-page-orphan.txt", old);
        var fresh = Write("cookies-picker-fresh.txt", started.AddSeconds(30));
        var other = Write("notes.txt", old);
        var items = new[] { new DownloadItem { Media = new MediaRequest { CookiesFile = used } } };

        Assert.Equal(1, PickerCookieFiles.Sweep(_dir, items, started));
        Assert.Equal(new[] { fresh, other, used, usedTmp }.Order(), Directory.GetFiles(_dir).Order());

        // At shutdown there is no cutoff: only what a download still uses stays.
        Assert.Equal(1, PickerCookieFiles.Sweep(_dir, items));
        Assert.Equal(new[] { other, used, usedTmp }.Order(), Directory.GetFiles(_dir).Order());
    }
}
