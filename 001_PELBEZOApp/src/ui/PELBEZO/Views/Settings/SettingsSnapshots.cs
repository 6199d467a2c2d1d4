using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.DesignTools;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Settings;
using Pelbezo.App.ViewModels.Settings.Samples;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Models;

using WM = System.Windows.Media;

namespace Pelbezo.App.Views.Settings;

/// <summary>
/// The settings dialogs seen by the snapshot pipeline: the options dialog with every page, its
/// error and activity states and the proxy test result, the category editor, the notices, the
/// scheduler with its queue tabs and an empty queue, the queue name dialog, the about/registration
/// dialogs with the extension help, the shortcuts, the grabber in every state and a few
/// pseudo-localized windows.
/// </summary>
internal static class SettingsSnapshots
{
    internal static IReadOnlyList<string> Names =>
        SnapshotRegistry.Entries.Where(e => e.Name.StartsWith("settings.", StringComparison.Ordinal))
                         .Select(e => e.Name).ToList();

    /// <summary>
    /// The options dialog with every page separately, the long pages at their full height, the
    /// proxy test results, the error, activity and disconnected states, the category editor and
    /// the third party notices.
    /// </summary>
    [SnapshotProvider]
    internal static void RegisterOptions()
    {
        string[] pages = ["general", "browser", "saveto", "downloads", "connection", "speedlimiter",
                          "proxy", "video", "notifications", "appearance", "components", "about"];
        foreach (string page in pages)
            Register("settings.options." + page, () => Options(page), 900, 680);
        // the long pages again, at their full height
        foreach (string page in new[] { "browser", "saveto", "connection", "proxy", "video" })
            Register("settings.options." + page + ".full", () => Options(page),
                     900, 680, fitHeight: true);
        // a global speed limit already set (5 MiB/s)
        Register("settings.options.speedlimiter.preset", () =>
        {
            var backend = new SampleOptionsBackend();
            backend.Settings.Connection.GlobalSpeedLimit = 5242880;
            return Options("speedlimiter", backend);
        }, 900, 680);
        Register("settings.options.invalid", OptionsWithErrors, 900, 680);
        Register("settings.options.invalid.categories", OptionsWithCategoryError, 900, 680,
                 fitHeight: true);
        Register("settings.options.busy", OptionsComponentsBusy, 900, 680);
        Register("settings.options.components.updated", OptionsComponentsUpdated, 900, 680);
        Register("settings.options.disconnected", OptionsDisconnected, 900, 680);
        // the proxy test states: a working round trip and a refused connection
        Register("settings.options.proxy.tested",
                 () => OptionsProxyTest(new ProxyTestResult(true, TimeSpan.FromMilliseconds(184),
                                                            200, ProxyTestFailure.None)), 900, 680,
                 fitHeight: true);
        Register("settings.options.proxy.failed",
                 () => OptionsProxyTest(new ProxyTestResult(false, TimeSpan.FromSeconds(2), null,
                                                            ProxyTestFailure.Refused)), 900, 680,
                 fitHeight: true);
        // the community build: licensing switched off
        Register("settings.options.about.free", () => FreeBuild(() => Options("about")),
                 900, 680);
        Register("settings.category", () => CategoryEditor(false), 500, FitFrom, fitHeight: true);
        Register("settings.category.invalid", () => CategoryEditor(true), 500, FitFrom,
                 fitHeight: true);
        Register("settings.notices", Notices, 860, 560);
    }

    /// <summary>A few windows rendered with the pseudo locale applied.</summary>
    [SnapshotProvider]
    internal static void RegisterPseudoLocale()
    {
        Register("settings.pseudo.options", () => Pseudo(() => Options("speedlimiter")), 900, 680);
        Register("settings.pseudo.appearance", () => Pseudo(() => Options("appearance")), 900, 680);
        Register("settings.pseudo.scheduler", () => Pseudo(() => Scheduler(null, 2)), 880, 620);
        Register("settings.pseudo.grabber",
                 () => Pseudo(() => (Window)Grabber(new SampleGrabberBackend(), scan: true)),
                 1020, 700);
    }

    /// <summary>
    /// Creates a window with the pseudo locale applied; the locale is undone when the window
    /// closes, or at once if creating it fails.
    /// </summary>
    internal static Window Pseudo(Func<Window> create)
    {
        IDisposable scope = PseudoLocale.Apply(System.Windows.Application.Current);
        try
        {
            Window window = create();
            window.Closed += (_, _) => scope.Dispose();
            return window;
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates a window with licensing switched off; the previous setting comes back when the
    /// window closes, or at once if creating it fails.
    /// </summary>
    private static Window FreeBuild(Func<Window> create)
    {
        bool licensing = ProductFeatures.LicensingEnabled;
        ProductFeatures.LicensingEnabled = false;
        try
        {
            Window window = create();
            window.Closed += (_, _) => ProductFeatures.LicensingEnabled = licensing;
            return window;
        }
        catch
        {
            ProductFeatures.LicensingEnabled = licensing;
            throw;
        }
    }

    // the starting height of a dialog that is measured to fit its content
    private const double FitFrom = 120;

    private static void Register(string name, Func<FrameworkElement> factory,
                                 double width, double height, bool fitHeight = false)
        => SnapshotRegistry.Register(name, () => Steady(factory()), width, height, fitHeight);

    /// <summary>
    /// Makes a view render the same way every run: the carets of its fields are hidden once it
    /// has loaded (and once more after the loaded work is done), and keyboard focus changes are
    /// swallowed so no field takes the focus while the snapshot is taken.
    /// </summary>
    internal static FrameworkElement Steady(FrameworkElement view)
    {
        view.AddHandler(Keyboard.PreviewGotKeyboardFocusEvent,
                        new KeyboardFocusChangedEventHandler((_, e) => e.Handled = true),
                        handledEventsToo: true);
        view.Loaded += (_, _) =>
        {
            HideCarets(view);
            view.Dispatcher.BeginInvoke(() => HideCarets(view), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        return view;
    }

    private static void HideCarets(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBoxBase tb) tb.CaretBrush = WM.Brushes.Transparent;
            else if (child is PasswordBox pb) pb.CaretBrush = WM.Brushes.Transparent;
            HideCarets(child);
        }
    }

    /// <summary>The registration window over a sample license, optionally arranged further.</summary>
    private static FrameworkElement Registration(SampleLicenseBackend license,
                                                 Action<RegistrationViewModel>? arrange = null)
    {
        RegistrationViewModel view = new(license, new SampleShell(), () => SampleNow.ToUniversalTime());
        arrange?.Invoke(view);
        return new RegistrationWindow(view);
    }

    /// <summary>The browser extension help window in any of its states.</summary>
    private static FrameworkElement ExtensionHelp(SampleExtensionHelpBackend backend,
                                                  Action<ExtensionHelpViewModel>? arrange = null)
    {
        ExtensionHelpViewModel view = new(backend, new SampleShell());
        arrange?.Invoke(view);
        return new ExtensionHelpWindow(view);
    }

    /// <summary>
    /// The grabber in every state: the idle form, a scanned page in every link kind (one kind
    /// unchecked), the filtered view of it, no match, no links, an invalid address, a scan and a
    /// deep scan still running, followed links, a failed scan and a request from the browser.
    /// </summary>
    [SnapshotProvider]
    internal static void RegisterGrabber()
    {
        Register("settings.grabber", () => Grabber(new SampleGrabberBackend(), scan: true,
                                                   after: vm =>
        {
            foreach (var row in vm.Rows.Where(r => r.Kind == Pelbezo.Core.Grabber.GrabbedLinkKind.Page))
                row.IsChecked = false;
        }), 1020, 700);
        Register("settings.grabber.filtered", () => Grabber(new SampleGrabberBackend(), scan: true,
                                                            after: vm =>
        {
            vm.KindFilter = GrabberKindFilter.Video;
            vm.FilterText = @"\.(mp4|mkv)$";
            vm.UseRegex = true;
        }), 1020, 700);
        Register("settings.grabber.nomatch", () => Grabber(new SampleGrabberBackend(), scan: true,
                                                           after: vm => vm.FilterText = "season 3"),
                 1020, 700);
        Register("settings.grabber.nolinks", () => Grabber(new SampleGrabberBackend { EmptyPage = true },
                                                           scan: true), 1020, 700);
        Register("settings.grabber.start", () => Grabber(new SampleGrabberBackend(), scan: false),
                 1020, 700);
        Register("settings.grabber.invalid", () => Grabber(new SampleGrabberBackend(), scan: false,
                                                           after: vm =>
        {
            vm.PageUrl = "download.example.org releases";
            vm.ScanCommand.Execute(null);
        }), 1020, 700);
        Register("settings.grabber.scanning", () => Grabber(new SampleGrabberBackend
        {
            // never completes
            ScanGate = new TaskCompletionSource()
        }, scan: true, before: vm => vm.FollowLinks = true), 1020, 700);
        Register("settings.grabber.deep", () => Grabber(new SampleGrabberBackend
        {
            DeepScanGate = new TaskCompletionSource()
        }, scan: true, before: vm => vm.FollowLinks = true), 1020, 700);
        Register("settings.grabber.followed", () => Grabber(new SampleGrabberBackend(),
                                                            scan: true, before: vm => vm.FollowLinks = true),
                 1020, 700);
        Register("settings.grabber.failed", () => Grabber(new SampleGrabberBackend
        {
            ScanFailure = new Pelbezo.Core.Grabber.GrabberException(
                "The server answered HTTP 403 (Forbidden).")
        }, scan: true), 1020, 700);
        // the grabber as the extension opens it: one address, a page title, the same links
        Register("settings.grabber.browser", () => new GrabberWindow(new GrabberViewModel(
            new SampleGrabberBackend(), new SampleShell(),
            new GrabberRequest
            {
                PageUrl = "https://download.example.org/releases/2026/",
                PageTitle = "Releases · Example Downloads",
                Links = SampleGrabberBackend.PageLinks.Take(12)
                    .Select(l => "https://download.example.org/releases/2026/"
                                 + Uri.EscapeDataString(l.Href).Replace("%2F", "/")).ToList()
            })), 1020, 700);
    }

    /// <summary>
    /// The grabber window over a sample backend: <paramref name="before"/> runs ahead of the
    /// scan, <paramref name="after"/> once it was started.
    /// </summary>
    private static FrameworkElement Grabber(SampleGrabberBackend backend, bool scan,
                                            Action<GrabberViewModel>? before = null,
                                            Action<GrabberViewModel>? after = null)
    {
        GrabberViewModel view = new(backend, new SampleShell(), new GrabberRequest
        {
            PageUrl = scan ? "https://download.example.org/releases/2026/" : null
        });
        GrabberWindow window = new(view);
        before?.Invoke(view);
        if (scan) view.ScanCommand.Execute(null);
        after?.Invoke(view);
        return window;
    }

    /// <summary>The about, registration, shortcuts and extension help windows.</summary>
    [SnapshotProvider]
    internal static void RegisterInfoWindows()
    {
        Register("settings.about",
                 () => About(new SampleLicenseBackend()), 540, FitFrom, fitHeight: true);
        Register("settings.about.licensed",
                 () => About(new SampleLicenseBackend { Current = SampleLicenseBackend.Licensed }),
                 540, FitFrom, fitHeight: true);
        Register("settings.about.expired",
                 () => About(new SampleLicenseBackend
                 { Current = new LicenseInfo { State = LicenseState.Expired } }), 540, FitFrom,
                 fitHeight: true);
        Register("settings.about.free", () => FreeBuild(() => (Window)About(new SampleLicenseBackend())),
                 540, FitFrom, fitHeight: true);
        Register("settings.registration", () => Registration(new SampleLicenseBackend()), 560, FitFrom,
                 fitHeight: true);
        Register("settings.registration.ending",
                 () => Registration(new SampleLicenseBackend
                 { Current = new LicenseInfo { State = LicenseState.Trial, TrialDaysLeft = 3 } }),
                 560, FitFrom, fitHeight: true);
        Register("settings.registration.expired",
                 () => Registration(new SampleLicenseBackend
                 { Current = new LicenseInfo { State = LicenseState.Expired } }), 560, FitFrom,
                 fitHeight: true);
        Register("settings.registration.invalid", () => Registration(new SampleLicenseBackend(),
                 vm => { vm.Key = "PELBEZO-eyJuIjoiU2FtcGxlIn0"; vm.ActivateCommand.Execute(null); }),
                 560, FitFrom, fitHeight: true);
        Register("settings.registration.licensed",
                 () => Registration(new SampleLicenseBackend { Current = SampleLicenseBackend.Licensed }),
                 560, FitFrom, fitHeight: true);
        Register("settings.registration.activated",
                 () => Registration(new SampleLicenseBackend(),
                                    vm => { vm.Key = "PELBEZO-eyJuIjoiU2FtcGxlIFVzZXIifQ.c2lnbmF0dXJl";
                                            vm.ActivateCommand.Execute(null); }),
                 560, FitFrom, fitHeight: true);
        Register("settings.shortcuts", () => new ShortcutsWindow(new ShortcutsViewModel()),
                 620, 640, fitHeight: true);
        Register("settings.extensionhelp",
                 () => ExtensionHelp(new SampleExtensionHelpBackend()), 680, FitFrom, fitHeight: true);
        Register("settings.extensionhelp.connected", () => ExtensionHelp(
                 new SampleExtensionHelpBackend { Extension = new ExtensionStatus(
                     ExtensionConnectionState.Connected, "1.0.0", DateTime.UtcNow) },
                 vm => vm.Browser = vm.Browsers[1]), 680, FitFrom, fitHeight: true);
    }

    // the about dialog over a sample license
    private static FrameworkElement About(SampleLicenseBackend license) => new AboutWindow(
        new AboutViewModel(license, new SampleShell(), () => { }, () => { }));

    /// <summary>
    /// The scheduler window with its queue tabs: the main queue on each tab, the sample
    /// synchronization queue, the night queue, the empty playground (no timed queue yet), and
    /// the queue name dialog.
    /// </summary>
    [SnapshotProvider]
    internal static void RegisterScheduler()
    {
        Register("settings.scheduler", () => Scheduler(null, 0), 880, 620);
        Register("settings.scheduler.files", () => Scheduler(null, 1), 880, 620);
        Register("settings.scheduler.options", () => Scheduler(null, 2), 880, 620);
        Register("settings.scheduler.sync", () => Scheduler("sync", 0), 880, 620);
        Register("settings.scheduler.weekly", () => Scheduler("night", 0), 880, 620);
        Register("settings.scheduler.empty", () => Scheduler(null, 1, empty: true), 880, 620);
        Register("settings.queuename", () => QueueName(null), 420, FitFrom, fitHeight: true);
        Register("settings.queuename.used", () => QueueName("Night downloads"), 420, FitFrom,
                 fitHeight: true);
        Register("settings.queuename.empty", () => QueueName(""), 420, FitFrom, fitHeight: true);
    }

    /// <summary>The fixed local moment the sample scheduler and registration page count from.</summary>
    internal static DateTime SampleNow => new(2026, 10, 17, 14, 32, 0, DateTimeKind.Local);

    private static SchedulerWindow Scheduler(string? queue, int tab, bool empty = false)
    {
        SchedulerViewModel view = new(new SampleSchedulerBackend(empty), new SampleShell(),
                                      (_, _) => null, () => SampleNow);
        view.SelectQueue(queue);
        // the files tab opens with the second file selected
        if (tab == 1) view.SelectedFile = view.Files.Skip(1).FirstOrDefault();
        SchedulerWindow window = new(view);
        window.SelectTab(tab);
        return window;
    }

    /// <summary>
    /// The queue name dialog over the sample queues, untouched or with a typed name validated.
    /// </summary>
    private static FrameworkElement QueueName(string? typed)
    {
        QueueNameViewModel view = new(null, ["Main download queue", "Synchronization queue", "Night downloads"]);
        if (typed is not null) { view.Name = typed; view.Validate(); }
        return new QueueNameWindow(view);
    }

    // the options dialog over the sample preferences, in the current language, on the given page
    private static OptionsWindow Options(string page, SampleOptionsBackend? backend = null)
    {
        backend ??= new SampleOptionsBackend();
        backend.Settings.General.Language = LocalizationManager.Language;
        OptionsViewModel view = new(backend, new SampleShell(), SampleActions());
        view.SelectPage(page);
        return new OptionsWindow(view);
    }

    internal static OptionsActions SampleActions() => new()
    {
        ShowRegistration = () => { },
        ShowExtensionHelp = () => { },
        ShowThirdPartyNotices = () => { },
        CheckForUpdates = () => Task.CompletedTask,
        EditCategory = _ => false
    };

    /// <summary>
    /// Invalid values applied on the proxy page: a host with a space in it and a relative
    /// default download folder, so their errors show.
    /// </summary>
    private static FrameworkElement OptionsWithErrors()
    {
        OptionsWindow window = Options("proxy");
        OptionsViewModel view = window.ViewModel;
        view.Proxy.Host = "proxy server";
        view.SaveTo.DefaultFolder = "Downloads\\PELBEZO";
        view.TryApply();
        return window;
    }

    /// <summary>
    /// A category whose own folder is relative, applied from the Save downloads to page so
    /// its error shows.
    /// </summary>
    private static FrameworkElement OptionsWithCategoryError()
    {
        SampleOptionsBackend backend = new();
        backend.Settings.Categories.First(c => c.Key == "Documents").Folder
            = "Documents\\Downloads";
        OptionsWindow window = Options("saveto", backend);
        window.ViewModel.SaveTo.Preallocate = !window.ViewModel.SaveTo.Preallocate; // a waiting edit
        window.ViewModel.TryApply();
        return window;
    }

    /// <summary>The Components page with the sample install in flight (progress, cancel).</summary>
    private static FrameworkElement OptionsComponentsBusy()
    {
        SampleOptionsBackend backend = new();
        backend.SampleComponents.Gate = new TaskCompletionSource(); // never completes
        OptionsWindow window = Options("components", backend);
        window.ViewModel.Components.Rows.First(r => r.Kind == Pelbezo.Core.Media.ComponentKind.Ffmpeg)
              .InstallCommand.Execute(null);                       // kicks off, stays running
        return window;
    }

    /// <summary>The Components page after an update of yt-dlp was asked for.</summary>
    private static FrameworkElement OptionsComponentsUpdated()
    {
        OptionsWindow window = Options("components");
        window.ViewModel.Components.UpdateYtDlpCommand.Execute(null);
        return window;
    }

    /// <summary>
    /// The proxy page with a proxy test answered, so the ok and failed results a manual test
    /// produces are seen too.
    /// </summary>
    private static FrameworkElement OptionsProxyTest(ProxyTestResult result)
    {
        SampleOptionsBackend backend = new() { ProxyResult = result };
        OptionsWindow window = Options("proxy", backend);
        ProxyPage proxy = window.ViewModel.Proxy;
        proxy.Mode = "http";
        proxy.Host = "proxy.example.com";
        proxy.Port = 3128;
        proxy.TestCommand.Execute(null);
        return window;
    }


    /// <summary>
    /// The Browser page with the extension not installed, unregistered and with an expired
    /// license.
    /// </summary>
    private static FrameworkElement OptionsDisconnected()
    {
        SampleOptionsBackend backend = new()
        {
            Extension = new ExtensionStatus(ExtensionConnectionState.NotInstalled, null, null),
            Registered = false,
            License = new LicenseInfo { State = LicenseState.Expired }
        };
        return Options("browser", backend);
    }

    private static FrameworkElement CategoryEditor(bool invalid)
    {
        var row = new CategoryRow("Custom.courses", "Courses", ["epub", "srt", "vtt", "pdf"],
                                  @"C:\Users\Robin\Downloads\Courses", false);
        CategoryEditorViewModel view = new(new SampleShell(), row, @"C:\Users\Robin\Downloads",
                                           ["General", "Video"]);
        if (invalid)
        {
            view.Name = "Video";                 // taken by a built-in
            view.ExtensionsText = "epub srt/vtt"; // bad list
            view.Folder = "Downloads\\Courses";   // relative
            view.Validate();
        }
        return new CategoryEditorWindow(view);
    }

    /// <summary>The third party notices window.</summary>
    private static FrameworkElement Notices() => new ThirdPartyNoticesWindow(
        new ThirdPartyNoticesViewModel(new SampleNoticesSource(), new SampleShell()));
}
