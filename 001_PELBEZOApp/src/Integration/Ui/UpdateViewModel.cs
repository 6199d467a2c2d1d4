using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>
/// A release-notes line after it has been read. Bullets lose their mark here
/// because the row draws its own; the flag comes back so the style still
/// knows a dash was there.
/// </summary>
internal sealed record ReleaseNoteLine(string Text, bool IsBullet);

/// <summary>
/// The window's state. Every decision the window makes lives here so it can
/// be tested without a window, and re-checking is allowed down every dead
/// end.
/// </summary>
internal sealed class UpdateViewModel : ViewModelBase
{
    private readonly Action _download;
    private readonly Action _install;
    private readonly Action _skip;
    private readonly Action _close;
    private readonly Action _retry;
    private readonly Action<string> _open;
    private readonly TimeProvider _time;

    private UpdateStage _stage;
    private string _currentVersion = "";
    private string _newVersion = "";
    private long? _size;
    /// <summary>
    /// Starts empty so NoteLines and the notes checks never see null.
    /// </summary>
    private IReadOnlyList<ReleaseNoteLine> _noteLines = Array.Empty<ReleaseNoteLine>();
    private bool _required;
    private UpdateFailure _failure;
    private bool _failedWhileChecking;
    private DateTime? _checkedAtUtc;
    private UpdateProgress _progress;

    public UpdateViewModel(Action download, Action install, Action skip, Action close, Action retry, TimeProvider? time = null, Action<string>? open = null)
    {
        _download = download;
        _install = install;
        _skip = skip;
        _close = close;
        _retry = retry;
        _open = open ?? OpenInBrowser;
        _time = time ?? TimeProvider.System;

        DownloadCommand = new RelayCommand(() => _download());
        InstallCommand = new RelayCommand(() => _install());
        SkipCommand = new RelayCommand(() => _skip());
        CloseCommand = new RelayCommand(() => _close());
        RetryCommand = new RelayCommand(() => _retry());
        DownloadFromSiteCommand = new RelayCommand(() =>
        {
            Log.Info("Opening the installer download on the website after a failed update");
            _open(WebsiteInstallerUrl);
        });
    }

    /// <summary>
    /// The same installer the site offers. After an update has failed this is
    /// the other way to get one: the failure may well be the updater itself
    /// failing, in which case updating again cannot help but installing the
    /// package directly still can.
    /// </summary>
    public static string WebsiteInstallerUrl => "https://www.product.example/download/PELBEZO-Setup-x64.exe";

    public RelayCommand DownloadCommand { get; }
    public RelayCommand InstallCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand DownloadFromSiteCommand { get; }

    public UpdateStage Stage => _stage;
    public bool IsChecking => _stage == UpdateStage.Checking;
    public bool IsUpToDate => _stage == UpdateStage.UpToDate;
    public bool IsAvailable => _stage == UpdateStage.Available;
    public bool IsDownloading => _stage == UpdateStage.Downloading;
    public bool IsVerifying => _stage == UpdateStage.Verifying;
    public bool IsReady => _stage == UpdateStage.Ready;
    public bool IsFailed => _stage == UpdateStage.Failed;

    /// <summary>True while nothing can be started: checking, or a release in flight.</summary>
    public bool IsBusy => _stage is UpdateStage.Checking or UpdateStage.Downloading or UpdateStage.Verifying;

    /// <summary>
    /// The task bar treatment. It is distinct from <see cref="IsBusy"/>
    /// because the byte count already says most of what the bar says, so a
    /// second bar would repeat it.
    /// </summary>
    public bool ShowsBusyBar => _stage is UpdateStage.Checking or UpdateStage.Verifying;

    public bool ShowsDownloadBar => _stage == UpdateStage.Downloading;

    /// <summary>True when the release did not say how big it is.</summary>
    public bool IsDownloadIndeterminate => _stage == UpdateStage.Downloading && _progress.Total <= 0;

    /// <summary>The notes box is where the release is interesting; the rest show it too once it ends.</summary>
    public bool ShowsNotes => _stage is UpdateStage.Available or UpdateStage.Downloading or UpdateStage.Verifying or UpdateStage.Ready
                              && NoteLines.Count > 0;

    /// <summary>
    /// Skipping is offered only for an available release that is not required.
    /// </summary>
    public bool CanSkip => _stage == UpdateStage.Available && !_required;
    public bool IsRequired => _required && _stage == UpdateStage.Available;

    /// <summary>
    /// A download that failed is not the end of it: the person can still get
    /// the same installer from the site, which is the normal first-run
    /// download and which does not involve the updater at all.
    /// </summary>
    public bool ShowsWebsiteLink => _stage == UpdateStage.Failed;

    public string NewVersion => _newVersion;

    public string Title => Loc.Get("S.AppUpdate.Title");

    public string Headline => _stage switch
    {
        UpdateStage.Checking => Loc.Get("S.Update.Checking"),
        UpdateStage.UpToDate => Loc.Get("S.AppUpdate.UpToDate"),
        UpdateStage.Available => Loc.Format("S.Update.Available", _newVersion),
        UpdateStage.Downloading => Loc.Format("S.AppUpdate.Downloading", _newVersion),
        UpdateStage.Verifying => Loc.Get("S.AppUpdate.Verifying"),
        UpdateStage.Ready => Loc.Format("S.AppUpdate.Ready", _newVersion),
        _ => Loc.Get(_failedWhileChecking ? "S.AppUpdate.CheckFailed" : "S.AppUpdate.Failed"),
    };

    public string Detail => _stage switch
    {
        UpdateStage.Checking => Loc.Format("S.AppUpdate.CurrentVersion", _currentVersion),
        UpdateStage.UpToDate => UpToDateDetail,
        UpdateStage.Available => (NoteLines.Count > 0 ? VersionLine : Loc.Get("S.AppUpdate.NoNotes") + "\n" + VersionLine),
        UpdateStage.Downloading => ProgressText,
        UpdateStage.Verifying => Loc.Get("S.AppUpdate.VerifyingDetail"),
        UpdateStage.Ready => Loc.Get("S.AppUpdate.ReadyMessage"),
        _ => Loc.Get("S.AppUpdate.Error." + _failure),
    };

    /// <summary>Where you are and, when the release says, what it is.</summary>
    private string VersionLine => _size is { } size && size > 0
        ? Loc.Format("S.AppUpdate.CurrentVersionAndSize", _currentVersion, Format.Bytes(_size.Value))
        : Loc.Format("S.AppUpdate.CurrentVersion", _currentVersion);

    private string UpToDateDetail
    {
        get
        {
            // Without a recorded check time only the version is shown.
            if (_checkedAtUtc is not { } checkedAtUtc) return Loc.Format("S.AppUpdate.UpToDateVersion", _currentVersion);

            // A stored instant means nothing on its own; it has to be looked
            // at in the zone it was lived in, and the clock has to be the
            // fake one in tests.
            var when = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(checkedAtUtc, DateTimeKind.Utc), _time.LocalTimeZone);
            // "Today" is judged in the provider's local zone, so a check just before midnight UTC
            // can fall on a different local day. The same day shows HH:mm; any other day shows a
            // localized date.
            var today = _time.GetLocalNow().Date;
            return when.Date == today
                ? Loc.Format("S.AppUpdate.UpToDateToday", _currentVersion, when.ToString("HH:mm", CultureInfo.InvariantCulture))
                : Loc.Format("S.AppUpdate.UpToDateOn", _currentVersion, Loc.DateTime(when));
        }
    }

    /// <summary>One row per release-note line, so bullets and wrapping work.</summary>
    public IReadOnlyList<ReleaseNoteLine> NoteLines => _noteLines;

    /// <summary>
    /// The reading direction is decided for the notes as a whole.
    /// </summary>
    public FlowDirection NotesDirection =>
        Controls.Ui.DetectDirection(string.Join(" ", NoteLines.Select(l => l.Text)));

    public string WhatsNew => Loc.Get("S.AppUpdate.WhatsNew");

    public string DownloadFromSiteText => Loc.Get("S.AppUpdate.DownloadFromSite");

    public string RequiredTitle => Loc.Get("S.AppUpdate.RequiredTitle");

    public string RequiredMessage => Loc.Format("S.AppUpdate.RequiredMessage", _currentVersion);

    /// <summary>0..100.</summary>
    public double ProgressValue => _stage == UpdateStage.Downloading && _progress.Total > 0
        ? Math.Clamp(100d * _progress.Received / _progress.Total, 0, 100)
        : 0;

    public string ProgressText
    {
        get
        {
            var received = Format.Bytes(_progress.Received);
            if (_progress.Total <= 0) return received;

            var total = Format.Bytes(_progress.Total);
            // A rate of 1 B/s or less counts as no rate, which keeps the time-left division from
            // producing an absurd figure.
            if (_progress.BytesPerSecond <= 1) return Loc.Format("S.AppUpdate.Progress", received, total);

            var speed = Format.Speed(_progress.BytesPerSecond);
            // Seconds left is the bytes still to come divided by the rate: 10 MB total, 4 MB
            // received at 2 MB/s gives 3 s. It is floored at 0 when more arrived than announced.
            // An empty duration drops the time-left part.
            var left = Loc.Duration(Math.Max(0, _progress.Total - _progress.Received) / _progress.BytesPerSecond);
            return left.Length > 0
                ? Loc.Format("S.AppUpdate.ProgressRateLeft", received, total, speed, left)
                : Loc.Format("S.AppUpdate.ProgressRate", received, total, speed);
        }
    }

    /// <summary>The row's badge tone.</summary>
    public string Badge => _stage switch { UpdateStage.UpToDate or UpdateStage.Ready => "Success", UpdateStage.Failed => "Danger", _ => "" };

    public bool ShowsPercent => _stage == UpdateStage.Downloading && _progress.Total > 0;
    /// <summary>
    /// Loc.Percent takes a fraction, so 42 becomes 0.42.
    /// </summary>
    public string PercentText => ShowsPercent ? Loc.Percent(ProgressValue / 100) : "";

    /// <summary>Checking before the result is known.</summary>
    public void SetChecking(string currentVersion)
    {
        _currentVersion = currentVersion;
        Move(UpdateStage.Checking);
    }

    public void SetUpToDate(string currentVersion, DateTime? checkedAtUtc = null)
    {
        _currentVersion = currentVersion;
        // Kept so the pane can say when this was actually checked instead of
        // leaving it to a timestamp nobody sees.
        _checkedAtUtc = checkedAtUtc;
        Move(UpdateStage.UpToDate);
    }

    public void SetAvailable(string currentVersion, string newVersion, long? size, string notes, bool required)
    {
        _currentVersion = currentVersion;
        _newVersion = newVersion;
        _size = size;
        _noteLines = ParseNotes(notes);
        _required = required;
        Move(UpdateStage.Available);
    }

    public void SetDownloading()
    {
        // The release size seeds the total. -1 when it is unknown keeps the bar indeterminate
        // until a report carries a total.
        _progress = new UpdateProgress(0, _size ?? -1, 0);
        Move(UpdateStage.Downloading);
    }

    public void SetProgress(UpdateProgress progress)
    {
        // Reports that arrive after the download has moved on to Verifying, Ready or Failed are
        // ignored so they cannot rewrite that stage's text.
        if (_stage != UpdateStage.Downloading) return;

        // The release may not have said how big it is. The transfer knows, so
        // the bar can still be definite.
        if (progress.Total <= 0 && _size is > 0) progress = progress with { Total = _size.Value };

        _progress = progress;
        Raise(nameof(ProgressValue));
        Raise(nameof(ProgressText));
        Raise(nameof(Detail));
        Raise(nameof(IsDownloadIndeterminate));
        Raise(nameof(ShowsPercent));
        Raise(nameof(PercentText));
    }

    public void SetVerifying() => Move(UpdateStage.Verifying);
    public void SetReady() => Move(UpdateStage.Ready);

    public void SetFailed(UpdateFailure failure)
    {
        _failure = failure;
        // Read before Move changes the stage: a failure during Checking selects the check-failed
        // headline instead of the update-failed one.
        _failedWhileChecking = _stage == UpdateStage.Checking;
        Move(UpdateStage.Failed);
    }

    /// <summary>The display is localized, so it follows a language switch.</summary>
    public void Refresh() => RaiseAll();

    /// <summary>
    /// Opens the site in the default browser. One seam, so a dead end on a PC
    /// that has no browser registered as the default says something instead of
    /// nothing.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        // Only launch failures of these three kinds are logged and swallowed; any other exception
        // still propagates to the command.
        try
        {
            // UseShellExecute lets the shell hand the URL to the default browser. The using only
            // disposes the returned handle.
            using var browser = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn("Opening the website failed", ex);
        }
    }

    private void Move(UpdateStage stage)
    {
        _stage = stage;
        // Nearly every visible property depends on the stage, so all of them are raised together.
        RaiseAll();
    }

    /// <summary>
    /// One row per meaningful line, with the bullet's mark gone so the row
    /// can draw its own. Blank lines are dropped rather than drawn as gaps,
    /// which is how a release note ever ends up in a box half empty.
    /// </summary>
    internal static IReadOnlyList<ReleaseNoteLine> ParseNotes(string? notes)
    {
        // Null, empty or whitespace-only notes give an empty list, never null.
        if (string.IsNullOrWhiteSpace(notes)) return Array.Empty<ReleaseNoteLine>();

        var lines = new List<ReleaseNoteLine>();
        // CRLF is replaced before lone CR, otherwise one line break would be split twice.
        foreach (var raw in notes.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // A bullet that then hangs: stripping here and letting the row
            // hang the remainder of a long line produced a second bullet on
            // the continuation lines. The mark is what makes it a bullet; the
            // hanging comes from a margin.
            if (Array.IndexOf(BulletMarks, line[0]) >= 0 && (line.Length == 1 || char.IsWhiteSpace(line[1])))
            {
                // A mark counts only when it stands alone or is followed by whitespace. "- Fixed"
                // becomes the bullet "Fixed", "-flag" stays plain text, and a lone "-" is dropped.
                var rest = line[1..].Trim();
                if (rest.Length > 0) lines.Add(new ReleaseNoteLine(rest, true));
            }
            else lines.Add(new ReleaseNoteLine(line, false));
        }
        return lines;
    }

    /// <summary>
    /// Only the first character of a trimmed line is compared against these.
    /// </summary>
    private static readonly char[] BulletMarks = ['•', '-', '*', '–', '—', '·', '‣', '◦'];
}
