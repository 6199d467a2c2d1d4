using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.DesignTools;
using Pelbezo.App.Localization;
using Pelbezo.App.Resources;
using Pelbezo.App.ViewModels.Media;
using Pelbezo.App.ViewModels.Media.Design;
using Pelbezo.App.Views.Dialogs;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Media;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.Views.Media;

/// <summary>Snapshot cases coming from the media surfaces.</summary>
internal static class MediaSnapshots
{
    /// <summary>Width of the picker window.</summary>
    private const double PickerWidth = 760;

    /// <summary>Height of the picker window for the analysing section.</summary>
    private const double PickerHeight = 680;

    /// <summary>Height of the error presentation.</summary>
    private const double ErrorHeight = 200;

    /// <summary>Canned yt-dlp failure lines, one per handled failure class.</summary>
    internal static readonly (string Name, string Reason)[] ErrorSamples =
    [
        ("signin", "ERROR: [Reddit] 6rrwyj: Account authentication is required. Use --cookies-from-browser or --cookies for the authentication."),
        ("bot", "ERROR: [youtube] _cMxraX_5RE: Sign in to confirm you’re not a bot. Use --cookies-from-browser or --cookies for the authentication."),
        ("age", "ERROR: [youtube] _cMxraX_5RE: Sign in to confirm your age. This video may be inappropriate for some users."),
        ("private", "ERROR: [youtube] _cMxraX_5RE: Private video. Sign in if you've been granted access to this video"),
        ("members", "ERROR: [youtube] _cMxraX_5RE: Join this channel to get access to members-only content like this video, and other exclusive perks."),
        ("premium", "ERROR: [youtube] _cMxraX_5RE: This video is only available for Premium members"),
        ("ipblocked", "ERROR: [TikTok] 6748451240264420610: Your IP address is blocked from accessing this post"),
        ("ratelimited", "ERROR: [instagram] Chunk8-jurw: HTTP Error 429: Too Many Requests"),
        ("drm", "ERROR: [vimeo] 76979871: This video is DRM protected"),
        ("geo", "ERROR: [dailymotion] x5kesuj: Video unavailable: The uploader has not made this video available in your country"),
        ("live", "ERROR: [youtube] _cMxraX_5RE: Premieres in 2 hours"),
        ("unavailable", "ERROR: [youtube] BaW_jenozKc: This video is unavailable"),
        ("unsupported", "ERROR: Unsupported URL: https://www.example-news.com/video/2026/10/storm-coverage"),
        ("nomedia", "ERROR: [twitter] 643211948184596480: No video could be found in this tweet"),
        ("network", "ERROR: [youtube] _cMxraX_5RE: Unable to download webpage: <urlopen error [Errno 11001] getaddrinfo failed>"),
        ("forbidden", "ERROR: [vimeo] 56015672: HTTP Error 403: Forbidden"),
        ("generic", "ERROR: [youtube] _cMxraX_5RE: Failed to extract any player response; please report this issue on https://github.com/yt-dlp/yt-dlp/issues"),
    ];

    /// <summary>Registers every media snapshot case.</summary>
    [SnapshotProvider]
    internal static void Register()
    {
        // Every picker view at its own size.
        foreach (var (name, factory, height, fit) in PickerViews())
        {
            SnapshotRegistry.Register(name, factory, WidthOf(name), height, fit);
        }

        // The views that must also fit the window's minimum size.
        foreach (var (name, factory, _, _) in PickerViews().Where(v => MinimumSizeViews.Contains(v.Name)))
        {
            SnapshotRegistry.Register(name.Replace("media.", "media.min.", StringComparison.Ordinal), factory, 640, 600);
        }

        // The longer pseudo-locale's truncation at the narrow risk points.
        foreach (var (name, factory, height, fit) in PickerViews().Where(v => LongStringViews.Contains(v.Name)))
        {
            SnapshotRegistry.Register(name.Replace("media.", "media.long.", StringComparison.Ordinal),
                () => WithLongStrings(factory), WidthOf(name), height, fit);
        }

        // Every state of the standalone prerequisite Setup Window.
        SnapshotRegistry.Register("media.setup.pending", () => Setup(SetupPhase.Pending), 580, 300, true);
        SnapshotRegistry.Register("media.setup.progress", () => Setup(SetupPhase.Progress), 580, 300, true);
        SnapshotRegistry.Register("media.setup.done", () => Setup(SetupPhase.Done), 580, 300, true);
        SnapshotRegistry.Register("media.setup.error", () => Setup(SetupPhase.Error), 580, 300, true);
        SnapshotRegistry.Register("media.setup.error.details", () => Setup(SetupPhase.ErrorDetails), 580, 300, true);
        SnapshotRegistry.Register("media.long.setup.error", () => WithLongStrings(() => Setup(SetupPhase.Error)), 580, 300, true);

        // Components settings panel, normal and pseudo-locale.
        SnapshotRegistry.Register("media.components", ComponentsPanelSample, 640, 300, true);
        SnapshotRegistry.Register("media.long.components", () => WithLongStrings(ComponentsPanelSample), 640, 300, true);
    }

    /// <summary>Hosts the settings panel with a caption the way the section hosts it.</summary>
    private static FrameworkElement ComponentsPanelSample()
    {
        var manager = new ScriptedComponentManager()
            .WithInstalled(ComponentKind.YtDlp, "2026.10.10.233141")
            .WithInstalled(ComponentKind.FfMpeg, "n9.0-28-g5c1d2e3")
            .WithInstalled(ComponentKind.FfProbe, "0.17.0");
        var vm = new ComponentsViewModel(manager);
        var panel = new ComponentsPanel { DataContext = vm, Margin = new Thickness(24, 20, 24, 24) };
        panel.Unloaded += (_, _) => vm.Dispose();
        var host = new StackPanel();
        var caption = new TextBlock { Margin = new Thickness(24, 20, 24, 0) };
        caption.SetResourceReference(FrameworkElement.StyleProperty, "Type.Section");
        caption.SetResourceReference(TextBlock.TextProperty, "S.Media.Comp.Title");
        host.Children.Add(caption);
        host.Children.Add(panel);
        var surface = new Border();
        surface.Child = host;
        surface.SetResourceReference(Border.BackgroundProperty, "Bg.Surface");
        return surface;
    }

    /// <summary>The width each window variant is registered at.</summary>
    private static double WidthOf(string name) => name switch
    {
        "media.address" => 540,
        _ when IsCompactError(name) => 600,
        _ => PickerWidth,
    };

    /// <summary>
    /// Whether the name denotes one of the compact error presentations.
    /// </summary>
    /// <remarks>
    /// The error fixtures are the prefixed <c>media.error.*</c> cases. The register-time action
    /// views share that prefix but must keep the full-size picker's width, height, and source
    /// filter, so they are excluded here and keep their own registration.
    /// </remarks>
    internal static bool IsCompactError(string name)
        => name.StartsWith("media.error.", StringComparison.Ordinal)
            && name is not ("media.error.add" or "media.error.addsome");

    /// <summary>The registered views also captured at the window's minimum size.</summary>
    private static readonly HashSet<string> MinimumSizeViews =
    [
        "media.video", "media.subtitles", "media.multi", "media.live", "media.playlisthint",
        "media.playlist", "media.streams", "media.license",
    ];

    /// <summary>The registered views whose pseudo-locale capture is the truncation evidence.</summary>
    private static readonly HashSet<string> LongStringViews =
    [
        "media.video", "media.subtitles", "media.multi", "media.playlist", "media.streams",
        "media.address", "media.error.bot", "media.license",
    ];

    private static IEnumerable<(string Name, Func<FrameworkElement> Factory, double Height, bool Fit)> PickerViews()
    {
        // Analysing: the extraction never finishes.
        yield return Picker("media.loading", _ => { }, PickerBackend((_, _, _, ct) => Pending<MediaInfo>(ct)),
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // Video: the common sample with 1080 preferred.
        yield return Picker("media.video", _ => { }, VideoBackend(),
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // Audio tab with the first row selected.
        yield return Picker("media.audio", vm =>
        {
            vm.Tab = PickerTab.Audio;
            vm.SelectedRow = vm.AudioRows.FirstOrDefault();
        }, VideoBackend(),
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // Subtitles tab with two languages checked.
        yield return Picker("media.subtitles", vm =>
        {
            vm.Tab = PickerTab.Subtitles;
            foreach (var row in vm.SubtitleRows.Where(r => r.Code is "en" or "ar"))
            {
                row.IsChecked = true;
            }
        }, VideoBackend(),
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // Track: an audio-only page.
        yield return Picker("media.track", _ => { },
            PickerBackend((_, _, _, _) => Task.FromResult(SampleMedia.Track())),
            "https://soundcloud.com/lumen-arcade/night-drive-extended");

        // Live stream.
        yield return Picker("media.live", _ => { },
            PickerBackend((_, _, _, _) => Task.FromResult(SampleMedia.Live())),
            "https://www.youtube.com/watch?v=liveSample1");

        // Post with several entries, the third one checked.
        yield return Picker("media.multi", vm =>
        {
            vm.Entries[2].IsChecked = true;
        }, PickerBackend((_, _, index, _) =>
            Task.FromResult(SampleMedia.PostEntry(index ?? 1))),
            "https://x.com/northwindmedia/status/1846211198822417408");

        // A video address that also names a playlist.
        yield return Picker("media.playlisthint", _ => { }, VideoBackend(),
            "https://www.youtube.com/watch?v=_cMxraX_5RE&list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6");

        // Playlist tree: items 3 and 9 unchecked, thumbnails requested.
        yield return Picker("media.playlist", vm =>
        {
            foreach (var row in vm.PlaylistRows.Where(r => r.Position is 3 or 9))
            {
                row.IsChecked = false;
            }

            // Every row's thumbnail is requested.
            foreach (var row in vm.PlaylistRows)
            {
                vm.RequestThumbnail(row);
            }
        }, PlaylistBackend(true),
            "https://www.youtube.com/playlist?list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6");

        // The same tree while the listing is unfinished: only the first items have arrived.
        yield return Picker("media.playlist.listing", vm =>
        {
            foreach (var row in vm.PlaylistRows)
            {
                vm.RequestThumbnail(row);
            }
        }, PlaylistBackend(false),
            "https://www.youtube.com/playlist?list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6");

        // A playlist whose extraction never finishes.
        var playlist = new Func<ScriptedMediaBackend>(() => new ScriptedMediaBackend
        {
            Media = new MediaSettings { PreferredQuality = "1080" },
            ExtractPlaylist = (_, _, _, ct) => Pending<PlaylistInfo>(ct),
            Categories = SampleCategories(),
        });
        yield return Picker("media.playlist.loading", _ => { }, playlist,
            "https://www.youtube.com/playlist?list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6",
            title: () => "Blender Open Movies");

        // An unsupported page whose sniffed streams are offered instead.
        yield return Picker("media.streams", _ => { },
            PickerBackend((_, _, _, _) =>
                Task.FromException<MediaInfo>(MediaErrors.FromYtDlp(
                    ErrorSamples.First(e => e.Name == "unsupported").Reason).ToException())),
            "https://www.example-news.com/video/2026/10/storm-coverage",
            SampleMedia.Streams(), () => SampleMedia.StreamsTitle);

        // Address entry with no address; the clipboard holds a valid URL.
        yield return Picker("media.address", _ => { },
            VideoBackend(), url: "", height: 150, fit: true,
            services: new PickerServices { ReadClipboardText = () => "https://www.youtube.com/watch?v=_cMxraX_5RE" });

        // A Download that the queue rejects.
        yield return Picker("media.error.add", vm => vm.DownloadCommand.ExecuteAsync(null),
            () =>
            {
                var backend = VideoBackend()();
                backend.RejectAdd = _ => true;
                return backend;
            },
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // A playlist Download where the queue rejects items 4 and 7.
        yield return Picker("media.error.addsome", vm => vm.DownloadCommand.ExecuteAsync(null),
            () =>
            {
                var backend = PlaylistBackend(true)();
                backend.RejectAdd = r => r.Media?.PlaylistIndex is 4 or 7;
                return backend;
            },
            "https://www.youtube.com/playlist?list=PLa1F2ddGya_-UvuAqHAksYnB0qL9yWDO6");

        // The license forbids downloading; Download is attempted.
        yield return Picker("media.license", vm => vm.DownloadCommand.ExecuteAsync(null),
            () =>
            {
                var backend = VideoBackend()();
                backend.LicenseAllowsDownloads = false;
                return backend;
            },
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // Account-dependent access: Sign in stores the cookie, the second attempt succeeds.
        yield return Picker("media.signin.on", vm => vm.SignInCommand.ExecuteAsync(null).GetAwaiter().GetResult(),
            () =>
            {
                var backend = PickerBackend(
                    extract: (_, options, _, _) => options.CookiesFile is null
                        ? Task.FromException<MediaInfo>(MediaErrors.FromYtDlp(ErrorSamples[1].Reason).ToException())
                        : Task.FromResult(SampleMedia.Video()),
                    cookies: (_, _) => Task.FromResult<IReadOnlyList<NetscapeCookie>>([
                        new NetscapeCookie { Domain = ".youtube.com", Name = "SID", Value = "sample" },
                    ]))();
                backend.Media.UseBrowserCookies = false;
                return backend;
            },
            "https://www.youtube.com/watch?v=_cMxraX_5RE");

        // Each handled failure class with its canned reason and the page that produced it.
        foreach (var (name, reasonSample) in ErrorSamples)
        {
            yield return Picker("media.error." + name, _ => { },
                PickerBackend((_, _, _, _) =>
                    Task.FromException<MediaInfo>(MediaErrors.FromYtDlp(reasonSample).ToException())),
                UrlFor(name),
                name is "drm" or "geo" ? SampleMedia.Streams() : null,
                title: TitleFor(name),
                components: true, height: ErrorHeight, fit: true);
        }

        // The media components are not available.
        yield return Picker("media.error.components", _ => { }, VideoBackend(),
            "https://www.youtube.com/watch?v=_cMxraX_5RE", components: false,
            height: ErrorHeight, fit: true);

        // Account access with no cookie source available.
        yield return Picker("media.error.noextension", vm => vm.SignInCommand.ExecuteAsync(null).GetAwaiter().GetResult(),
            PickerBackend((_, _, _, _) =>
                Task.FromException<MediaInfo>(MediaErrors.FromYtDlp(ErrorSamples[0].Reason).ToException())), url: UrlFor("signin"),
            title: () => "That small heart attack", height: ErrorHeight, fit: true);

        // Account access where the cookie source yields no cookies.
        yield return Picker("media.error.nocookies", vm => vm.SignInCommand.ExecuteAsync(null).GetAwaiter().GetResult(),
            PickerBackend((_, _, _, _) =>
                Task.FromException<MediaInfo>(MediaErrors.FromYtDlp(ErrorSamples[1].Reason).ToException()),
                cookies: (_, _) => Task.FromResult<IReadOnlyList<NetscapeCookie>>(Array.Empty<NetscapeCookie>())),
            "https://www.youtube.com/watch?v=_cMxraX_5RE", height: ErrorHeight, fit: true);

        // Error state with the address edited since the failure: the source note leaves and Download retries the edited address.
        yield return Picker("media.error.edited", vm => vm.AddressText = "https://www.youtube.com/watch?v=_cMxraX_5RE",
            PickerBackend((_, _, _, _) =>
                Task.FromException<MediaInfo>(MediaErrors.FromYtDlp(ErrorSamples.First(e => e.Name == "unsupported").Reason).ToException())),
            "https://www.youtube.com/watch?v=_cMxraX_5R", height: ErrorHeight, fit: true);
    }

    /// <summary>
    /// The media page that produced one of the canned analysis failures, so the source line beside
    /// the banner always names its own host. The other failures use the common YouTube sample.
    /// </summary>
    private static string UrlFor(string errorName) => errorName switch
    {
        "signin" => "https://www.reddit.com/r/videos/comments/6rrwyj/that_small_heart_attack/",
        "ipblocked" => "https://www.tiktok.com/@creator/video/6748451240264420610",
        "ratelimited" => "https://www.instagram.com/reel/Chunk8-jurw/",
        "drm" => "https://player.vimeo.com/video/76979871",
        "geo" => "https://www.dailymotion.com/video/x5kesuj",
        "unsupported" => "https://www.example-news.com/video/2026/10/storm-coverage",
        "nomedia" => "https://x.com/northwindmedia/status/643211948184596480",
        "forbidden" => "https://vimeo.com/56015672",
        _ => "https://www.youtube.com/watch?v=_cMxraX_5RE",
    };

    /// <summary>The proposed-filename stem for the error states whose analysis returns one.</summary>
    private static Func<string?>? TitleFor(string errorName) => errorName switch
    {
        "bot" or "age" or "members" => () => "Sprite Fright — Blender Open Movie",
        "geo" => () => "Les coulisses du Tour de France",
        _ => null,
    };

    private static (string Name, Func<FrameworkElement> Factory, double Height, bool Fit) Picker(
        string name, Action<MediaPickerViewModel> arrange,
        Func<ScriptedMediaBackend> backend, string url, IReadOnlyList<SniffedStream>? streams = null,
        Func<string?>? title = null, bool components = true, double height = PickerHeight, bool fit = false,
        PickerServices? services = null)
        => (name, () =>
        {
            var request = new MediaPickerRequest { PageUrl = url, Streams = streams, Title = title?.Invoke(), Source = "browser" };
            services ??= new PickerServices { EnsureComponentsAsync = _ => Task.FromResult(components) };
            var vm = new MediaPickerViewModel(request, backend(), new SampleThumbnailLoader(), services);
            vm.StartAsync();
            arrange(vm);
            return new MediaPickerWindow(vm);
        }, height, fit);

    /// <summary>The common backend with the sample video.</summary>
    private static Func<ScriptedMediaBackend> VideoBackend()
        => PickerBackend((_, _, _, _) => Task.FromResult(SampleMedia.Video()));

    /// <summary>The common backend: 1080 preferred, English and Arabic subtitles.</summary>
    private static Func<ScriptedMediaBackend> PickerBackend(
        Func<string, MediaExtractOptions, int?, CancellationToken, Task<MediaInfo>> extract,
        Func<string, CancellationToken, Task<IReadOnlyList<NetscapeCookie>>>? cookies = null)
        => () => new ScriptedMediaBackend
        {
            Media = new MediaSettings
            {
                PreferredQuality = "1080",
                SubtitleLanguages = ["en", "ar"],
            },
            Extract = extract,
            CookieProvider = cookies,
            Categories = SampleCategories(),
        };

    /// <summary>The common playlist backend: 1080 preferred plus the scripted tree.</summary>
    private static Func<ScriptedMediaBackend> PlaylistBackend(bool complete)
        => () => new ScriptedMediaBackend
        {
            Media = new MediaSettings { PreferredQuality = "1080" },
            ExtractPlaylist = async (_, _, onEntry, ct) =>
            {
                // The scripted tree streams its items through the same callback the engine uses.
                var entries = SampleMedia.PlaylistEntries();
                foreach (var entry in complete ? entries : entries.Take(7).ToList())
                {
                    onEntry(entry);
                }

                return complete
                    ? SampleMedia.Playlist(entries)
                    : await Pending<PlaylistInfo>(ct).ConfigureAwait(false);
            },
            Categories = SampleCategories(),
        };

    private static IReadOnlyList<CategoryChoice> SampleCategories()
        => new[] { "General", "Compressed", "Documents", "Music", "Programs", "Video" }
            .Select(k => new CategoryChoice(k, Loc.Get("S.Category." + k))).ToArray();

    /// <summary>A task that only ends by cancellation.</summary>
    private static async Task<T> Pending<T>(CancellationToken ct)
    {
        await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Builds the view with a lengthened pseudo-locale string for every <c>S.*</c> resource,
    /// and drops the lengthened strings again when the window closes.
    /// </summary>
    private static FrameworkElement WithLongStrings(Func<FrameworkElement> factory)
    {
        var app = Application.Current;
        var pseudo = new ResourceDictionary();
        foreach (var (key, value) in StringResources(app.Resources))
        {
            pseudo[key] = Lengthen(value);
        }

        app.Resources.MergedDictionaries.Add(pseudo);
        FrameworkElement view;
        try
        {
            view = factory();
        }
        catch
        {
            app.Resources.MergedDictionaries.Remove(pseudo);
            throw;
        }

        // The returned root is the window, or is wrapped in one; the lengthened strings
        // are removed once it closes.
        var host = view as Window ?? Host(view);
        host.Closed += (_, _) => app.Resources.MergedDictionaries.Remove(pseudo);
        return host;
    }

    /// <summary>Supplies window chrome for a root that is only a content panel.</summary>
    private static Window Host(FrameworkElement content)
    {
        var host = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            UseLayoutRounding = true, SnapsToDevicePixels = true, Content = content,
        };
        host.SetResourceReference(Control.BackgroundProperty, "Bg.Window");
        host.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        host.SetResourceReference(Control.FontFamilyProperty, "Font.UI");
        host.SetResourceReference(Control.FontSizeProperty, "FontSize.Body");
        LocalizationManager.ApplyToWindow(host);
        return host;
    }

    /// <summary>
    /// Every <c>S.*</c> string the application resources define, including the ones in merged
    /// dictionaries. The <c>S.Format.*</c> strings are skipped so their substitution markers stay intact.
    /// </summary>
    private static Dictionary<string, string> StringResources(ResourceDictionary root)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        void Walk(ResourceDictionary d)
        {
            foreach (var merged in d.MergedDictionaries)
            {
                Walk(merged);
            }

            foreach (System.Collections.DictionaryEntry entry in d)
            {
                if (entry.Key is string key && key.StartsWith("S.", StringComparison.Ordinal)
                    && !key.StartsWith("S.Format.", StringComparison.Ordinal)
                    && entry.Value is string value)
                {
                    found[key] = value;
                }
            }
        }

        Walk(root);
        return found;
    }

    /// <summary>Doubles every third letter and leaves everything else, so a lengthened label keeps its shape.</summary>
    internal static string Lengthen(string text)
    {
        var letters = 0;
        var builder = new System.Text.StringBuilder(text.Length * 4 / 3 + 2);
        foreach (var ch in text)
        {
            builder.Append(ch);
            if (char.IsLetter(ch) && ++letters % 3 == 0)
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>Every state the Setup Window can show (standalone prerequisite surface).</summary>
    private enum SetupPhase
    {
        Pending,
        Progress,
        Done,
        Error,
        ErrorDetails,
    }

    /// <summary>The scripted surface in the requested phase, optionally with a control open.</summary>
    private static FrameworkElement Setup(SetupPhase phase)
    {
        var manager = new ScriptedComponentManager();
        if (phase is SetupPhase.Done)
        {
            manager.WithInstalled(ComponentKind.YtDlp, "2026.10.10.233141")
                .WithInstalled(ComponentKind.FfProbe, "0.17.0")
                .WithInstalled(ComponentKind.FfMpeg, "n9.0-28");
        }

        if (phase is SetupPhase.Error or SetupPhase.ErrorDetails)
        {
            // The FFmpeg install fails with a reset connection; the other components install.
            manager.Install = (kind, _, _) =>
            {
                if (kind is ComponentKind.FfMpeg)
                {
                    return Task.FromException<string>(new DownloadException(
                        DownloadErrorKind.Network,
                        "FFmpeg could not be installed: Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.",
                        InnerException: new IOException("Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.", new System.Net.Sockets.SocketException(10054))));
                }

                manager.MarkInstalled(kind, kind is ComponentKind.YtDlp ? "2026.10.10.233141" : "0.17.0");
                return Task.FromResult(manager.GetPath(kind));
            };
        }

        var vm = new ComponentsSetupViewModel(manager, [ComponentKind.YtDlp, ComponentKind.FfProbe, ComponentKind.FfMpeg], offerDeno: false);
        var rows = vm.Rows.ToDictionary(r => r.Kind);
        switch (phase)
        {
            case SetupPhase.Progress:
                rows[ComponentKind.YtDlp].SetState(ComponentRowState.Downloading, 11_534_336, 18_087_041);
                rows[ComponentKind.FfMpeg].SetState(ComponentRowState.Downloading, 14_155_776, 77_222_939);
                // FFprobe comes inside FFmpeg's download: the catalog gives it no row of its own.
                if (rows.TryGetValue(ComponentKind.FfProbe, out var probe))
                {
                    probe.SetState(ComponentRowState.Installed, 2_151_363, 2_151_363);
                    probe.Version = "0.17.0";
                }
                vm.ShowSampleRate(6_501_171);
                break;
            case SetupPhase.Done or SetupPhase.Error or SetupPhase.ErrorDetails:
                vm.RunAsync();
                if (phase is SetupPhase.ErrorDetails)
                {
                    rows[ComponentKind.FfMpeg].IsDetailOpen = true;
                }

                break;
        }

        return new ComponentsSetupWindow(vm);
    }
}
