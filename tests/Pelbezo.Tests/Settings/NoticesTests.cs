using Pelbezo.App.ViewModels.Settings;
using Pelbezo.Tests.Support;

namespace Pelbezo.Tests.Settings;

/// <summary>The third-party notices window's job: the licence texts in the side-car folder, listed and read.</summary>
public sealed class NoticesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbezo-licenses-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void The_overview_comes_first_each_text_reads_when_selected_and_a_vanished_file_reads_as_nothing()
    {
        File.WriteAllText(Path.Combine(_dir, "THIRD-PARTY-NOTICES.txt"), "overview");
        File.WriteAllText(Path.Combine(_dir, "Inno-Setup-LICENSE.txt"), "inno");
        File.WriteAllText(Path.Combine(_dir, "yt-dlp.md"), "unlicense");
        File.WriteAllText(Path.Combine(_dir, "logo.png"), "");

        var vm = new ThirdPartyNoticesViewModel(new FolderNoticesSource(_dir), new TestSettingsShell());

        Assert.Equal(["THIRD-PARTY-NOTICES.txt", "Inno-Setup-LICENSE.txt", "yt-dlp.md"], vm.Files.Select(f => f.FileName));
        Assert.Equal("Inno Setup", vm.Files[1].Title);
        Assert.Equal("overview", vm.Text);
        vm.SelectedFile = vm.Files[2];
        Assert.Equal("unlicense", vm.Text);

        File.Delete(Path.Combine(_dir, "Inno-Setup-LICENSE.txt"));
        vm.SelectedFile = vm.Files[1];
        Assert.Equal("", vm.Text);
    }
}
