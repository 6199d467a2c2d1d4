/*
 * Runs the settings-side view models over a real CoreServices that InitializeAsync creates on a
 * fresh temp folder per test and DisposeAsync disposes before removing the folder.
 * OptionsViewModel goes through CoreOptionsBackend to check saving and the components page.
 * RegistrationViewModel goes through CoreLicenseBackend to check that a typed key is refused.
 * ThirdPartyNoticesViewModel goes through FolderNoticesSource to check how notice files are listed
 * and read, with SampleShell passed as the shell each time.
 */
using Pelbezo.App.Services;
using Pelbezo.App.ViewModels.Settings;
using Pelbezo.App.ViewModels.Settings.Samples;
using Pelbezo.Core;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.Tests.Settings;

/// <summary>
/// The Options, registration and notices windows' jobs through their view models over a real CoreServices on a
/// temp folder, with the back ends Dialogs gives them (CoreOptionsBackend, CoreLicenseBackend, FolderNoticesSource).
/// </summary>
public sealed class OptionsTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelbezo-options-" + Guid.NewGuid().ToString("N"));
    private CoreServices _core = null!;

    public async Task InitializeAsync() => _core = await CoreServices.CreateAsync(new AppPaths(_dir));

    public async Task DisposeAsync()
    {
        await _core.DisposeAsync();
        // An IOException while deleting the folder is swallowed, so a leftover file does not fail
        // the run.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void OK_saves_the_pages_edits_for_the_next_start_and_an_invalid_page_keeps_the_dialog_open()
    {
        using var backend = new CoreOptionsBackend(_core, new AppState(), new StartupRegistration(), applyLook: false);
        using var vm = new OptionsViewModel(backend, new SampleShell());
        bool? closed = null;
        vm.CloseRequested += ok => closed = ok;

        vm.General.CloseToTray = false;
        vm.Appearance.Theme = "dark";
        vm.Proxy.Mode = "http";
        vm.Proxy.Host = "";
        // An http proxy with an empty host makes the Proxy page invalid. OK then neither closes
        // nor saves: CloseRequested stays unraised and the live setting keeps its default of true.
        vm.OkCommand.Execute(null);

        Assert.Null(closed);
        Assert.Contains(vm.Proxy, vm.InvalidPages);
        Assert.True(_core.Settings.Current.General.CloseToTray);

        vm.Proxy.Host = "127.0.0.1";
        vm.Proxy.Port = 3128;
        // With host and port filled in, OK raises CloseRequested with true and writes
        // settings.json, which a fresh SettingsService on the same folder reads back.
        vm.OkCommand.Execute(null);

        Assert.True(closed);
        var next = new SettingsService(new AppPaths(_dir));
        next.Load();
        Assert.False(next.Current.General.CloseToTray);
        Assert.Equal("dark", next.Current.General.Theme);
        Assert.Equal(("http", "127.0.0.1", 3128), (next.Current.Proxy.Mode, next.Current.Proxy.Host, next.Current.Proxy.Port));
    }

    [Fact]
    public void The_components_page_lists_what_core_installs_and_nothing_required_is_missing_once_yt_dlp_and_ffmpeg_are_there()
    {
        using var backend = new CoreOptionsBackend(_core, new AppState(), new StartupRegistration(), applyLook: false);
        using var vm = new OptionsViewModel(backend, new SampleShell());
        // A fresh data folder has no yt-dlp or ffmpeg, so required components count as missing.
        Assert.True(vm.Components.HasMissingRequired);

        // Put into the components folder by hand, which the manager takes as installed; Deno is optional.
        foreach (var (kind, program) in new[] { (ComponentKind.YtDlp, "/usr/bin/yt-dlp"), (ComponentKind.Ffmpeg, "/usr/bin/ffmpeg") })
        {
            var folder = Directory.CreateDirectory(Path.Combine(_core.Paths.ComponentsDir, ComponentCatalog.Folder(kind))).FullName;
            File.CreateSymbolicLink(Path.Combine(folder, ComponentCatalog.Executable(kind)), program);
        }
        // The rows are checked after the page is selected; Deno is listed third but is not
        // required.
        vm.SelectedPage = vm.Components;

        Assert.Equal([ComponentKind.YtDlp, ComponentKind.Ffmpeg, ComponentKind.Deno], vm.Components.Rows.Select(r => r.Kind));
        Assert.False(vm.Components.HasMissingRequired);
    }

    [Fact]
    public void A_key_typed_on_the_registration_page_is_refused_and_the_trial_goes_on()
    {
        using var vm = new RegistrationViewModel(new CoreLicenseBackend(_core.License), new SampleShell());
        Assert.True(vm.IsTrial);

        // A string with the license prefix that is not a valid key is refused with a message, and
        // the license stays in trial with downloading still allowed.
        const string key = LicenseKeyCheck.Prefix + "eyJOYW1lIjoiQSJ9.AAAA";
        vm.Key = key;
        vm.ActivateCommand.Execute(null);

        Assert.True(vm.HasMessage);
        Assert.True(vm.IsTrial);
        Assert.Equal(LicenseState.Trial, _core.License.Current.State);
        Assert.True(_core.License.CanDownload);

        // Nor does the key pass when it is written into license.json by hand.
        var file = Path.Combine(_dir, "license.json");
        // The key is spliced into license.json ahead of the firstRunUtc property, and a new
        // LicenseService reading that file still reports trial with no licensee.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"firstRunUtc\"", $"\"key\": \"{key}\", \"firstRunUtc\""));
        var restarted = new LicenseService(new AppPaths(_dir)).Current;
        Assert.Equal((LicenseState.Trial, (string?)null), (restarted.State, restarted.LicensedTo));
    }

    [Fact]
    public void The_overview_comes_first_each_text_reads_when_selected_and_a_vanished_file_reads_as_nothing()
    {
        // The overview file is listed first whatever the others are called, logo.png is left out,
        // and Inno-Setup-LICENSE.txt is shown with the title "Inno Setup".
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "licenses")).FullName;
        File.WriteAllText(Path.Combine(folder, "THIRD-PARTY-NOTICES.txt"), "overview");
        File.WriteAllText(Path.Combine(folder, "Inno-Setup-LICENSE.txt"), "inno");
        File.WriteAllText(Path.Combine(folder, "yt-dlp.md"), "unlicense");
        File.WriteAllText(Path.Combine(folder, "logo.png"), "");

        var vm = new ThirdPartyNoticesViewModel(new FolderNoticesSource(folder), new SampleShell());

        Assert.Equal(["THIRD-PARTY-NOTICES.txt", "Inno-Setup-LICENSE.txt", "yt-dlp.md"], vm.Files.Select(f => f.FileName));
        Assert.Equal("Inno Setup", vm.Files[1].Title);
        Assert.Equal("overview", vm.Text);
        vm.SelectedFile = vm.Files[2];
        Assert.Equal("unlicense", vm.Text);

        // The file is deleted after the list was built, and selecting its entry gives empty text
        // rather than an error.
        File.Delete(Path.Combine(folder, "Inno-Setup-LICENSE.txt"));
        vm.SelectedFile = vm.Files[1];
        Assert.Equal("", vm.Text);
    }
}
