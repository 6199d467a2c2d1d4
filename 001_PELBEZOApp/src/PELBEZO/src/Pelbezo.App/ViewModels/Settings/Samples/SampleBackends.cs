/*
 * In-memory implementations of the settings pages' backend and shell interfaces. Most of them
 * record each call into public lists or counters and answer from settable properties, so a caller
 * scripts an outcome, acts, then inspects what arrived. Optional TaskCompletionSource gates hold
 * async calls until completed, and failure properties make calls throw. The grabber runs the real
 * LinkGrabber extraction over HTML built from two fixed link tables, and ProbeSizeAsync answers
 * sizes from the same tables, so scanned links and probed sizes agree. The options backend
 * normalizes its settings on construction and on every commit.
 */
using Pelbezo.App.Services;
using Pelbezo.App.Views.Shell;
using Pelbezo.App.Views.Settings;
using Pelbezo.Core.Grabber;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;

namespace Pelbezo.App.ViewModels.Settings.Samples;

/// <summary>
/// The grabber with scripted resolution outcomes.
///
/// The extraction is the real <see cref="LinkGrabber"/>: a real download page goes in and must yield the
/// files a grabber yields on it.
/// </summary>
public sealed class SampleGrabberBackend : IGrabberBackend
{
    /// <summary>
    /// LinkedPage is relative and is resolved against the scanned page, so the trailing slash on
    /// the page URL matters: without it the last path segment would be replaced rather than
    /// extended.
    /// </summary>
    public const string PageUrl = "https://download.example.org/releases/2026/";
    public const string LinkedPage = "archive/2025/";

    /// <summary>
    /// Built once and shared by extraction and ResolveSaveDirectory, so categorised links and
    /// resolved folders come from the same list.
    /// </summary>
    private readonly IReadOnlyList<Category> _categories = Category.CreateDefaults("C:\\Users\\Sam\\Downloads");

    public SampleGrabberBackend()
    { }

    /// <summary>Anchors on <see cref="PageUrl"/>, with the size the server reports (null = unknown).</summary>
    public static readonly (string Href, long? Size)[] PageLinks =
    [
        ("ubuntu-24.04.3-desktop-amd64.iso", 6_340_000_000),
        ("ubuntu-24.04.3-live-server-amd64.iso", 3_210_000_000),
        ("blender-4.5.3-windows-x64.zip", 408_000_000),
        ("blender-4.5.3-windows-x64.msi", 391_000_000),
        ("node-v24.11.0-x64.msi", 32_900_000),
        ("VSCodeUserSetup-x64-1.105.1.exe", 112_000_000),
        ("release-notes-2026.pdf", 2_480_000),
        ("user-guide-ar.pdf", 5_120_000),
        ("محاضرة الذكاء الاصطناعي - الجزء الأول.mp4", 1_480_000_000),
        ("Kyoto in 4K — Autumn Walk.webm", 432_000_000),
        ("trailer-2160p.mkv", 1_020_000_000),
        ("podcast-episode-41.mp3", 58_400_000),
        ("soundtrack.flac", null),
        ("screenshots/overview-dark.png", 412_000),
        ("screenshots/overview-light.png", 398_000),
        ("checksums/SHA256SUMS.txt", 1_200),
        ("archive/2025/", null),
        ("about.html", null),
    ];

    /// <summary>What <see cref="LinkedPage"/> holds behind <see cref="PageLinks"/>.</summary>
    public static readonly (string Href, long? Size)[] LinkedPageLinks =
    [
        ("ubuntu-22.04.5-desktop-amd64.iso", 4_760_000_000),
        ("blender-4.2.9-windows-x64.zip", 362_000_000),
        ("release-notes-2025.pdf", 2_010_000),
    ];

    /// <summary>
    /// Two built-in queues and one user queue without the built-in flag.
    /// </summary>
    public IReadOnlyList<QueueDefinition> Queues { get; } =
    [
        new() { Id = "main", BuiltIn = true },
        new() { Id = "sync", BuiltIn = true },
        new() { Id = "night", Name = "Night downloads", BuiltIn = false },
    ];

    public IReadOnlyList<Category> Categories => _categories;

    /// <summary>When set, <see cref="ScanAsync"/> waits until it completes.</summary>
    public TaskCompletionSource? ScanGate { get; set; }

    /// <summary>When set, the Deep Scan through the linked page waits until it completes.</summary>
    public TaskCompletionSource? DeepScanGate { get; set; }

    /// <summary>When set, <see cref="ScanAsync"/> throws it.</summary>
    public Exception? ScanFailure { get; set; }

    /// <summary>When true, the page is not a download page and holds no links.</summary>
    public bool EmptyPage { get; set; }

    /// <summary>What the user asked for on each scan, oldest first.</summary>
    public List<GrabberOptions> Scans { get; } = [];

    /// <summary>
    /// Always equal to the last entry of Scans once a scan has started.
    /// </summary>
    public GrabberOptions? LastOptions { get; private set; }

    /// <summary>
    /// Passed unchanged into every GrabResult that is returned, whether the page is empty, shallow
    /// or deep.
    /// </summary>
    public IReadOnlyList<string> ScanErrors { get; set; } = Array.Empty<string>();

    public string ResolveSaveDirectory(string categoryKey)
    {
        // An unknown key falls back to the downloads root instead of failing.
        return _categories.FirstOrDefault(c => c.Key == categoryKey)?.Folder ?? "C:\\Users\\Sam\\Downloads";
    }

    /// <summary>
    /// Options are recorded before anything else, so a scan that is cancelled at a gate or throws
    /// is still counted. The starting progress is reported before the gate, letting a caller see
    /// the scan begin while it is held.
    /// </summary>
    public async Task<GrabResult> ScanAsync(Uri page, GrabberOptions options, IProgress<GrabberProgress> progress, CancellationToken ct)
    {
        LastOptions = options;
        Scans.Add(options);

        progress.Report(new GrabberProgress(0, 1, 0, page.AbsoluteUri));

        if (ScanGate is not null)
        {
            // WaitAsync with the token turns a cancellation during the wait into an
            // OperationCanceledException.
            await ScanGate.Task.WaitAsync(ct);
        }

        // Checked after the gate, so a gated scan fails only once released.
        if (ScanFailure is not null)
        {
            throw ScanFailure;
        }

        if (EmptyPage)
        {
            return new GrabResult { Links = [], PagesScanned = 1, Errors = ScanErrors };
        }

        // Only the hrefs reach the HTML; the sizes in the table are served later through
        // ProbeSizeAsync.
        var root = LinkGrabber.ExtractLinks(Html(PageLinks), page, _categories, ct);

        // Any non-zero depth follows just the one linked page, so depth 1 and depth 5 both report
        // two pages scanned.
        if (options.Depth == 0)
        {
            return new GrabResult { Links = root.Links, PagesScanned = 1, Title = root.Title, Errors = ScanErrors };
        }

        // For the sample URL this gives the page URL with archive/2025/ appended, one level below
        // the scanned release folder.
        var linked = new Uri(page, LinkedPage).AbsoluteUri;
        // Reports fixed counts alongside the number of root links found so far and the page now
        // being fetched.
        progress.Report(new GrabberProgress(2, 6, root.Links.Count, linked));

        if (DeepScanGate is not null)
        {
            await DeepScanGate.Task.WaitAsync(ct);
        }

        var down = LinkGrabber.ExtractLinks(Html(LinkedPageLinks), new Uri(linked), _categories, ct);
        // Ordinal comparison: URLs differing only in case are kept as separate links.
        var seen = root.Links.Select(l => l.Url).ToHashSet(StringComparer.Ordinal);
        // Root links keep their order and come first; a linked-page link is appended only when its
        // URL is new, and seen.Add also drops repeats within the linked page itself.
        var links = root.Links.Concat(down.Links.Where(l => seen.Add(l.Url))).ToList();

        return new GrabResult { Links = links, PagesScanned = 2, Title = root.Title, Errors = ScanErrors };
    }

    /// <summary>
    /// Anchors carry no text; each href is HTML-encoded so names with quotes, ampersands or
    /// non-ASCII characters survive parsing and come back as written.
    /// </summary>
    private static string Html(IEnumerable<(string Href, long? Size)> links)
    {
        var html = new System.Text.StringBuilder("<html><head><title>Releases</title></head><body>");

        foreach (var (href, _) in links)
        {
            html.Append("<a href=\"").Append(System.Net.WebUtility.HtmlEncode(href))
                .Append("\">").Append("</a>");
        }

        return html.Append("</body></html>").ToString();
    }

    public Task<long?> ProbeSizeAsync(NewDownloadRequest request, CancellationToken ct)
    {
        // The lock lets probes that run in parallel append to the shared list without losing
        // entries.
        lock (Probed)
        {
            Probed.Add(request);
        }

        // The path is unescaped so percent-encoded spaces and non-ASCII names compare equal to the
        // raw hrefs in the tables.
        var name = Uri.UnescapeDataString(new Uri(request.Url).AbsolutePath);
        // Matching on a leading slash keeps a name from matching a longer file that merely ends
        // the same way; the root table is searched before the linked one and the first hit wins. A
        // trailing slash on an href is trimmed first.
        var hit = PageLinks.Concat(LinkedPageLinks).FirstOrDefault(l => name.EndsWith("/" + l.Href.TrimEnd('/'), StringComparison.Ordinal));

        // No match leaves the default tuple, whose Href is null, so the answer is null; a matched
        // entry with no size also yields null.
        return Task.FromResult(hit.Href is null ? null : hit.Size);
    }

    /// <summary>What arrived through <see cref="AddAsync"/>, oldest first.</summary>
    public List<(IReadOnlyList<NewDownloadRequest> Requests, string QueueId, bool Start)> AddCalls { get; } = [];

    /// <summary>
    /// The request list is stored as passed, not copied.
    /// </summary>
    public Task<int> AddAsync(IReadOnlyList<NewDownloadRequest> requests, string queueId, bool start)
    {
        AddCalls.Add((requests, queueId, start));
        // A non-negative AddResult overrides the count, for example 0 to report nothing added; any
        // negative value reports one per request.
        return Task.FromResult(AddResult >= 0 ? AddResult : requests.Count);
    }

    /// <summary><c>-1</c> reports one download added per request.</summary>
    public int AddResult { get; set; } = -1;

    /// <summary>What was asked for each file, including the ones the server had no size for.</summary>
    public List<NewDownloadRequest> Probed { get; } = [];
}

/// <summary>The license shell, in any state the user can reach.</summary>
public sealed class SampleLicenseBackend : ILicenseBackend
{
    /// <summary>
    /// Only this exact text, after trimming and compared case-sensitively, verifies as licensed.
    /// </summary>
    public const string ValidKey = "PELBEZO-eyJuIjoiQWhtYWQgQWxpIn0.c2lnbmF0dXJl";

    /// <summary>
    /// A new instance on each read, so changing the returned object never alters one already
    /// assigned to Current.
    /// </summary>
    public static LicenseInfo Licensed => new()
    {
        State = LicenseState.Licensed,
        LicensedTo = "Sam Carter",
        Email = "sam.carter@example.com",
        Edition = "Pro",
        IssuedAt = new DateTime(2026, 9, 2, 0, 0, 0, DateTimeKind.Utc),
    };

    public LicenseInfo Current { get; set; } = new LicenseInfo
    {
        State = LicenseState.Trial,
        TrialDaysLeft = 23,
    };

    public event Action<LicenseInfo>? Changed;

    /// <summary>
    /// When set, every Verify call returns it regardless of the key until it is cleared.
    /// </summary>
    public LicenseKeyCheck? NextCheck { get; set; }

    public string? ActivateError { get; set; }

    public int ActivateCount { get; private set; }

    public int DeactivateCount { get; private set; }

    /// <summary>
    /// Checks run in order: empty, wrong prefix, missing dot, then an exact match. For example "
    /// pelbezo-abc " trims to "pelbezo-abc", passes the case-insensitive prefix check, has no dot
    /// and is Malformed; a well-formed key that differs from ValidKey in any character is
    /// InvalidSignature.
    /// </summary>
    public LicenseKeyCheck Verify(string key)
    {
        if (NextCheck is { } scripted)
        {
            return scripted;
        }

        var text = key.Trim();

        if (text.Length == 0)
        {
            return new LicenseKeyCheck(null, LicenseKeyError.Empty);
        }

        if (!text.StartsWith("PELBEZO-", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseKeyCheck(null, LicenseKeyError.NotAKey);
        }

        if (!text.Contains('.'))
        {
            return new LicenseKeyCheck(null, LicenseKeyError.Malformed);
        }

        return text == ValidKey
            ? new LicenseKeyCheck(new LicensePayload { Name = "Sam Carter", Email = "sam.carter@example.com", Edition = "Pro" }, LicenseKeyError.None)
            : new LicenseKeyCheck(null, LicenseKeyError.InvalidSignature);
    }

    /// <summary>
    /// The key is not examined. The count rises before the error check, so failed attempts are
    /// counted too; null means success.
    /// </summary>
    public string? Activate(string key)
    {
        ActivateCount++;

        if (ActivateError is not null)
        {
            return ActivateError;
        }

        // Current is assigned before Changed is raised, so handlers reading Current see the new
        // state.
        Current = Licensed;
        Changed?.Invoke(Current);
        return null;
    }

    public void Deactivate()
    {
        DeactivateCount++;
        // Returns to a fresh trial with the same days left as the initial state.
        Current = new LicenseInfo { State = LicenseState.Trial, TrialDaysLeft = 23 };
        Changed?.Invoke(Current);
    }
}

public sealed class SampleExtensionHelpBackend : IExtensionHelpBackend
{
    public ExtensionStatus Extension { get; set; } = new(ExtensionConnectionState.NotInstalled, null, null);

    public string ExtensionFolder { get; set; } = "C:\\Users\\Sam\\AppData\\Local\\Programs\\PELBEZO Download Manager\\extension";

    public bool ExtensionFolderExists { get; set; } = true;

    public Exception? RegisterFailure { get; set; }

    public int RegisterCount { get; private set; }

    public event Action? ExtensionChanged;

    /// <summary>
    /// Counted before the scripted failure is thrown; no registration state is kept here.
    /// </summary>
    public void RegisterBrowserConnection()
    {
        RegisterCount++;

        if (RegisterFailure is not null)
        {
            throw RegisterFailure;
        }
    }

    public void Raise(ExtensionStatus status)
    {
        // Status is stored before the event so handlers read the new value.
        Extension = status;
        ExtensionChanged?.Invoke();
    }
}

/// <summary>What ships in <c>licenses</c>.</summary>
public sealed class SampleNoticesSource : INoticesSource
{
    /// <summary>What ships in <c>licenses</c>, by name.</summary>
    private static readonly (string FileName, string Text)[] Entries =
    [
        ("THIRD-PARTY-NOTICES.txt", """
            # Third-party notices

            PELBEZO Download Manager is commercial software by PELBEZO Software. It includes, or downloads on your
            request, the third-party components listed below. Each component is licensed under its own terms; the
            full license texts are installed in the `licenses` folder of the application.

            ## Included in the installer and the portable package

            ### Microsoft .NET runtime (including WPF and Windows Forms)

            - License: MIT License. Copyright (c) .NET Foundation and Contributors.
            - Use: the application runtime, shipped self-contained so no separate .NET installation is needed.

            ### QuickJS-NG (`tools\qjs.exe`)

            - License: MIT License.
            - Use: JavaScript runtime that yt-dlp uses to solve YouTube player challenges.

            ## Downloaded on demand (not included in the installer)

            ### yt-dlp

            - License: the source code is released under the Unlicense; **the Windows builds as distributed are
              covered by the GNU General Public License, version 3 or later**.
            - Use: finds the downloadable media on YouTube and other supported sites.

            ### FFmpeg (BtbN "lgpl-shared" builds)

            - License: GNU Lesser General Public License, version 3 or later.
            - Use: merges video and audio streams and converts audio.

            ### Deno (optional)

            - License: MIT License.
            - Use: faster JavaScript runtime for YouTube when installed.
            """),
        ("yt-dlp-LICENSE.txt", "The Unlicense — see https://unlicense.org"),
        ("QuickJS-NG-LICENSE.txt", "MIT License — see https://github.com/quickjs-ng/quickjs"),
        ("LGPL-3.0.txt", "GNU Lesser General Public License, version 3 — see https://www.gnu.org/licenses/lgpl-3.0.html"),
        ("GPL-3.0.txt", "GNU General Public License, version 3 — see https://www.gnu.org/licenses/gpl-3.0.html"),
        ("Deno-LICENSE.txt", "MIT License — see https://github.com/denoland/deno"),
        ("Inno-Setup-LICENSE.txt", "Inno Setup License — see https://jrsoftware.org/files/is/license.txt"),
    ];

    /// <summary>True is the portable package that has no <c>licenses</c> folder.</summary>
    public bool Empty { get; init; }

    public string FolderPath { get; init; } = "C:\\Program Files\\PELBEZO Download Manager\\licenses";

    public IReadOnlyList<NoticeFile> List()
    {
        // The portable case yields an empty list; otherwise each file name is described and
        // ordered by the notices view model, the same way real files would be.
        return Empty ? Array.Empty<NoticeFile>() : ThirdPartyNoticesViewModel.Order(Entries.Select(e => ThirdPartyNoticesViewModel.Describe(e.FileName)));
    }

    public string Read(NoticeFile file)
    {
        // First throws for a file not among the entries; line endings are normalised to the
        // current environment's.
        return Entries.First(e => e.FileName == file.FileName).Text.ReplaceLineEndings();
    }
}

/// <summary>
/// The shell around the Options page, recording what the page asked for and answering as scripted.
/// </summary>
public sealed class SampleShell : ISettingsShell
{
    /// <summary>What the next folder prompt answers; <c>null</c> is the prompt cancelled.</summary>
    public string? FolderToPick { get; set; }

    /// <summary>
    /// The same answer is given to every confirmation until changed.
    /// </summary>
    public bool ConfirmResult { get; set; } = true;

    public List<string> Confirmations { get; } = new();

    public List<string> Errors { get; } = new();

    public List<string> OpenedUrls { get; } = new();

    public List<string> OpenedFolders { get; } = new();

    public List<string> Copied { get; } = new();

    /// <summary>
    /// Only the message is recorded; title, button text and the destructive flag are ignored.
    /// </summary>
    public bool Confirm(string title, string message, string? primaryText = null, bool destructive = false)
    {
        Confirmations.Add(message);
        return ConfirmResult;
    }

    public void ShowError(string title, string message)
    {
        Errors.Add(message);
    }

    /// <summary>
    /// Both arguments are ignored; the scripted answer is returned on every call.
    /// </summary>
    public string? PickFolder(string initialFolder, string title)
    {
        return FolderToPick;
    }

    public void OpenUrl(string url)
    {
        OpenedUrls.Add(url);
    }

    public void OpenFolder(string path)
    {
        OpenedFolders.Add(path);
    }

    public void CopyText(string text)
    {
        Copied.Add(text);
    }
}

/// <summary>
/// Options-page dependencies that touch nothing but memory, answering as a healthy install would.
/// </summary>
public sealed class SampleOptionsBackend : IOptionsBackend
{
    public const string Downloads = "C:\\Users\\Sam\\Downloads";

    /// <summary>
    /// Supplied settings go through the same normalisation as a commit, so Settings starts in the
    /// state a commit would leave it in.
    /// </summary>
    public SampleOptionsBackend(AppSettings? settings = null)
    {
        Settings = settings ?? CreateSettings();
        SettingsService.Normalize(Settings);
    }

    public AppSettings Settings { get; private set; }

    public int CommitCount { get; private set; }

    public List<string> ThemePreviews { get; } = new();

    public List<string> LanguagePreviews { get; } = new();

    /// <summary>
    /// Timestamp is taken when the backend is constructed.
    /// </summary>
    public ExtensionStatus Extension { get; set; } = new(ExtensionConnectionState.Connected, "1.0.0", DateTime.UtcNow);

    public bool Registered { get; set; } = true;

    public Exception? RegisterFailure { get; set; }

    public int RegisterCount { get; private set; }

    public ProxyTestResult ProxyResult { get; set; } = new(true, TimeSpan.FromMilliseconds(184), 200, ProxyTestFailure.None);

    /// <summary>
    /// Recorded before the gate, so a held or failing test is still visible.
    /// </summary>
    public (ProxySettings Proxy, string? Password)? LastProxyTest { get; private set; }

    public Exception? ProxyFailure { get; set; }

    public TaskCompletionSource? ProxyGate { get; set; }

    public SampleComponentsBackend SampleComponents { get; } = new();

    /// <summary>
    /// The same instance as SampleComponents, so scripting one scripts the other.
    /// </summary>
    public IComponentsBackend Components => SampleComponents;

    public LicenseInfo License { get; set; } = new LicenseInfo
    {
        State = LicenseState.Trial,
        TrialDaysLeft = 23,
    };

    public event Action? ExtensionChanged;

    /// <summary>
    /// A clone, so edits to the draft leave Settings untouched until Commit.
    /// </summary>
    public AppSettings Snapshot()
    {
        return OptionsViewModel.Clone(Settings);
    }

    /// <summary>
    /// The draft object itself becomes Settings; the count rises even if normalisation throws.
    /// </summary>
    public void Commit(AppSettings draft)
    {
        CommitCount++;

        // These belong to other pages; the Options Page never round-trips them over their saved state.
        draft.Queues = Settings.Queues;
        // Copied from the saved state before normalisation, so it runs over the values the other
        // pages own.
        draft.License = Settings.License;
        draft.Window = Settings.Window;

        SettingsService.Normalize(draft);
        Settings = draft;
    }

    public void PreviewTheme(string theme)
    {
        ThemePreviews.Add(theme);
    }

    public void PreviewLanguage(string language)
    {
        LanguagePreviews.Add(language);
    }

    public bool IsBrowserConnectionRegistered()
    {
        return Registered;
    }

    public void RegisterBrowserConnection()
    {
        RegisterCount++;

        // Registered becomes true only when no failure is scripted.
        if (RegisterFailure is not null)
        {
            throw RegisterFailure;
        }

        Registered = true;
    }

    public async Task<ProxyTestResult> TestProxyAsync(ProxySettings proxy, string? password, CancellationToken ct)
    {
        LastProxyTest = (proxy, password);

        // Same order as a scan: wait at the gate, then throw any scripted failure, else return the
        // scripted result.
        if (ProxyGate is not null)
        {
            await ProxyGate.Task.WaitAsync(ct);
        }

        if (ProxyFailure is not null)
        {
            throw ProxyFailure;
        }

        return ProxyResult;
    }

    public string? ProtectSecret(string? plainText)
    {
        // Null stays null; any other text gains a fixed prefix, so "pw" becomes "protected:pw".
        return plainText is null ? null : "protected:" + plainText;
    }

    public void RaiseExtensionChanged(ExtensionStatus status)
    {
        Extension = status;
        ExtensionChanged?.Invoke();
    }

    /// <summary>
    /// Starts from the default categories for the downloads folder and adds one custom category,
    /// plus sample general, connection, capture and proxy values that differ from a blank
    /// configuration.
    /// </summary>
    public static AppSettings CreateSettings()
    {
        var settings = new AppSettings
        {
            Save = { DefaultFolder = Downloads },
            Categories = Category.CreateDefaults(Downloads),
        };

        settings.Categories.Add(new Category
        {
            Key = "Custom.courses",
            Name = "Courses",
            Extensions = ["epub", "srt", "vtt"],
            Folder = "C:\\Users\\Sam\\Downloads\\Courses",
        });

        settings.General.Language = "en";
        settings.General.Theme = "system";

        settings.Connection.SpeedLimiterEnabled = true;
        settings.Connection.GlobalSpeedLimit = 4194304;

        settings.Capture.ExcludedSites = ["*.update.microsoft.com", "*.windowsupdate.com", "intranet.contoso.local"];

        settings.Proxy.Mode = "http";
        settings.Proxy.Host = "proxy.contoso.local";
        settings.Proxy.Port = 3128;
        settings.Proxy.Username = "sam";
        settings.Proxy.ProtectedPassword = "c2FtcGxl";
        settings.Proxy.Bypass = ["localhost", "127.0.0.1", "*.contoso.local"];

        return settings;
    }
}
