/*
 * Presents one external tool as a bindable row: its localized name, purpose and glyph, and its
 * install status, version and bundled flag, all read from a ComponentStatus snapshot. The owning
 * ComponentsPage pushes new snapshots through Update and download progress through Report. When
 * IsBusy goes back to false, progress resets. The install and cancel commands are created lazily
 * and depend on both this row and the page, so their Raise calls reach only commands that a
 * binding has already requested.
 */
using System;
using System.IO;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Media;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;
using IOPath = System.IO.Path;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>One tool in the components list: its status, which build, where it lives, and the
///   install / cancel controls with their progress.</summary>
public sealed class ComponentRow : ViewModelBase
{
    /// <summary>
    /// Owning page: it supplies the shared busy state, the channel checks and the install and
    /// cancel actions that the commands call.
    /// </summary>
    readonly ComponentsPage _page;
    ComponentStatus _status;
    bool _isBusy;
    string? _progressText;
    RelayCommand? _install, _cancel;
    /// <summary>
    /// -1 means indeterminate progress; any other value is a fraction from 0 to 1 set by Report.
    /// </summary>
    double _progress = -1;

    internal ComponentRow(ComponentsPage page, ComponentKind kind, ComponentStatus status)
    {
        _page = page;
        Kind = kind;
        _status = status;
    }

    public ComponentKind Kind { get; }

    /// <summary>
    /// Any kind not matched above falls through to the Deno key; Purpose and GlyphKey do the same.
    /// </summary>
    public string Name => Loc.Get(Kind switch
    {
        ComponentKind.YtDlp => "S.Options.ComponentYtDlp",
        ComponentKind.Ffmpeg => "S.Options.ComponentFfmpeg",
        ComponentKind.QuickJs => "S.Options.ComponentQuickJs",
        _ => "S.Options.ComponentDeno"
    });

    public string Purpose => Loc.Get(Kind switch
    {
        ComponentKind.YtDlp => "S.Options.Components.YtDlpPurpose",
        ComponentKind.Ffmpeg => "S.Options.Components.FfmpegPurpose",
        ComponentKind.QuickJs => "S.Options.Components.QuickJsPurpose",
        _ => "S.Options.Components.DenoPurpose"
    });

    public string GlyphKey => Kind switch
    {
        ComponentKind.YtDlp => "I.Film",
        ComponentKind.Ffmpeg => "I.Merge",
        ComponentKind.QuickJs => "I.Box",
        _ => "I.Puzzle"
    };

    /// <summary>
    /// Only Deno counts as optional. The page leaves optional rows out of its missing-component
    /// checks, and an absent optional row shows the Optional text instead of "not installed".
    /// </summary>
    public bool IsOptional => Kind == ComponentKind.Deno;

    public bool IsInstalled => _status.Installed;

    public string? Path => _status.Path;

    public bool HasPath => !string.IsNullOrEmpty(_status.Path);

    public string StatusText
    {
        get
        {
            if (!_status.Installed)
                return Loc.Get(IsOptional ? "S.Options.Components.Optional" : "S.Options.ComponentNotInstalled");

            // The version comes through SplitBundled, so "2.1 (bundled)" shows as "2.1" with the
            // bundled wording; a null or blank version shows the localized unknown text.
            var (version, bundled) = SplitBundled(_status);
            return Loc.Format(bundled ? "S.Options.Components.BundledVersion" : "S.Options.ComponentInstalled",
                version ?? Loc.Get("S.Common.Unknown"));
        }
    }

    /// <summary>Splits a "(bundled)" suffix off the version, or detects a tool that lives inside
    ///   the bundled tools folder.</summary>
    internal static (string? Version, bool Bundled) SplitBundled(ComponentStatus status)
    {
        // The suffix is 9 characters and matched ignoring case. For example, " 1.2.3 (Bundled) "
        // trims to "1.2.3 (Bundled)", loses 9 characters, and TrimEnd leaves "1.2.3".
        const string suffix = "(bundled)";
        var version = status.Version?.Trim();
        var bundled = false;
        if (version is not null && version.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            version = version[..^suffix.Length].TrimEnd();
            bundled = true;
        }

        // Without the suffix, a tool counts as bundled when its full path lies under the bundled
        // tools folder. The appended separator stops a sibling folder whose name merely starts
        // with the same text from matching.
        if (!bundled && !string.IsNullOrWhiteSpace(status.Path))
        {
            try
            {
                var root = IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(AppPaths.BundledToolsDir))
                           + IOPath.DirectorySeparatorChar;
                bundled = IOPath.GetFullPath(status.Path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path that GetFullPath rejects counts as not bundled, so building the status
                // text does not throw.
                bundled = false;
            }
        }

        // A version that ends up blank, such as "(bundled)" alone, is returned as null.
        return (string.IsNullOrWhiteSpace(version) ? null : version, bundled);
    }

    /// <summary>
    /// The channel shows only for an installed yt-dlp. Any channel string other than "stable" is
    /// labelled nightly, and a null channel hides the label.
    /// </summary>
    public string? ChannelText =>
        Kind == ComponentKind.YtDlp && _status.Installed && _page.InstalledChannel is { } channel
            ? Loc.Get(channel == "stable" ? "S.Options.Components.ChannelStable" : "S.Options.Components.ChannelNightly")
            : null;

    public bool IsBusy
    {
        get => _isBusy;
        internal set
        {
            // Set returns false when the value is unchanged, so a repeated assignment skips the
            // command and progress updates.
            if (!Set(ref _isBusy, value)) return;
            _install?.RaiseCanExecuteChanged();
            _cancel?.RaiseCanExecuteChanged();
            // Leaving the busy state resets progress to indeterminate and clears the text, so the
            // next run starts blank.
            if (!value)
            {
                Progress = -1;
                ProgressText = null;
            }
        }
    }

    public double Progress
    {
        get => _progress;
        private set
        {
            if (Set(ref _progress, value)) Raise(nameof(IsIndeterminate), nameof(ProgressPercent));
        }
    }

    public bool IsIndeterminate => _progress < 0;

    /// <summary>
    /// -1 is clamped to 0, so an indeterminate row reads 0 percent; a progress of 0.42 reads 42.
    /// </summary>
    public double ProgressPercent => Math.Max(0, _progress) * 100;

    public string? ProgressText
    {
        get => _progressText;
        private set => Set(ref _progressText, value);
    }

    /// <summary>
    /// Install is enabled only when this tool is absent and nothing on the page is running. For
    /// yt-dlp, the channel choice must also be applied.
    /// </summary>
    public ICommand InstallCommand => _install ??= new RelayCommand(
        () => _page.InstallAsync(this),
        () => !IsInstalled && !IsBusy && !_page.IsAnyBusy && (Kind != ComponentKind.YtDlp || !_page.IsChannelPending));

    /// <summary>
    /// Cancel stops the page's current operation, which is the one this row is running while IsBusy
    /// is true.
    /// </summary>
    public ICommand CancelCommand => _cancel ??= new RelayCommand(_page.CancelRunning, () => IsBusy);

    internal void Report(ComponentProgress p)
    {
        // A total of zero or less gives indeterminate progress. For example, 5 MB of 20 MB gives
        // 0.25, and the clamp caps any overshoot at 1.
        Progress = p.Total > 0 ? Math.Clamp((double)p.Received / p.Total, 0, 1) : -1;
        // The extract and verify stages get fixed text; downloads show the bytes received, plus
        // the total when it is known.
        ProgressText = p.Stage switch
        {
            "extract" => Loc.Get("S.Options.Components.Extracting"),
            "verify" => Loc.Get("S.Options.Components.Verifying"),
            _ when p.Total <= 0 => Loc.Format("S.Options.ComponentDownloading", Format.Bytes(p.Received)),
            _ => Loc.Format("S.Options.ComponentDownloading", Format.Bytes(p.Received) + " / " + Format.Bytes(p.Total))
        };
    }

    internal void Update(ComponentStatus status)
    {
        // The new snapshot feeds every derived property. Install enablement depends on
        // IsInstalled, so it is evaluated again.
        _status = status;
        Refresh();
        _install?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// This is also used after a language change, because Name, Purpose, StatusText and ChannelText
    /// are resolved through Loc on each read.
    /// </summary>
    public void Refresh() => Raise(
        nameof(Name), nameof(Purpose), nameof(IsInstalled), nameof(Path), nameof(HasPath),
        nameof(StatusText), nameof(ChannelText));

    /// <summary>
    /// The page calls this when its own busy or channel state changes, since both commands also
    /// check page state.
    /// </summary>
    internal void RaiseCommands()
    {
        _install?.RaiseCanExecuteChanged();
        _cancel?.RaiseCanExecuteChanged();
    }
}
