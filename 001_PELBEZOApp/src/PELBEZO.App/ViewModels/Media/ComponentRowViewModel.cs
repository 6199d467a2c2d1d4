using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Media;
using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// One row of the media components list: its install state, download progress and the foldable
/// detail text of a failure. The failure is kept as plain text rather than as the exception itself.
/// </summary>
public sealed class ComponentRowViewModel : ViewModelBase
{
    public enum PrimaryAction
    {
        None,
        Install,
        Update
    }

    public ComponentRowViewModel(ComponentKind kind, bool isOptional = false)
    {
        Kind = kind;
        IsOptional = isOptional;
        // The catalog size serves as the expected total until a report brings a real one.
        _total = ComponentCatalog.DownloadBytes(kind);
        OpenWebsiteCommand = new RelayCommand(() => ShellLauncher.Open(Website));
    }

    public ComponentKind Kind { get; }
    public string Name => ComponentCatalog.Name(Kind);
    public string Description => ComponentCatalog.Description(Kind);
    public string License => ComponentCatalog.License(Kind);
    public string Website => ComponentCatalog.Website(Kind);

    /// <summary>
    /// Screen-reader names of the row's own controls. The names live in string tables so the language
    /// follows the language setting.
    /// </summary>
    public string ProjectAutomationName => Loc.Format("S.Media.Comp.ProjectOf", Name);
    public string ProgressAutomationName => Loc.Format("S.Media.Comp.ProgressOf", Name);
    /// <summary>
    /// With no install or update action, the button's own text serves as its name.
    /// </summary>
    public string PrimaryAutomationName =>
        _primaryKind switch
        {
            PrimaryAction.Install => Loc.Format("S.Media.Comp.InstallOf", Name),
            PrimaryAction.Update => Loc.Format("S.Media.Comp.UpdateOf", Name),
            _ => PrimaryText
        };

    public bool IsOptional { get; }
    public ICommand OpenWebsiteCommand { get; }

    public bool IsIncluded { get => _isIncluded; set => Set(ref _isIncluded, value); }

    public ICommand? PrimaryCommand
    {
        get => _primaryCommand;
        set
        {
            if (Set(ref _primaryCommand, value))
            {
                Raise(nameof(HasPrimary));
            }
        }
    }

    public string PrimaryText
    {
        get => _primaryText;
        set
        {
            if (Set(ref _primaryText, value))
            {
                // Changing the text must re-announce the name, since the None case reads it.
                Raise(nameof(PrimaryAutomationName));
            }
        }
    }

    public PrimaryAction PrimaryKind
    {
        get => _primaryKind;
        set
        {
            if (Set(ref _primaryKind, value))
            {
                Raise(nameof(PrimaryAutomationName));
            }
        }
    }
    /// <summary>
    /// The action is hidden while work runs. RaiseStatus re-announces this on every state change.
    /// </summary>
    public bool HasPrimary => PrimaryCommand is not null && !IsWorking;

    private ComponentRowState _state;
    private string _statusOverride = "";
    private double _progress;
    private long _received;
    private long _total;
    private string? _version;
    private bool _isBundled;
    // The row keeps the failure as text instead of holding on to the exception.
    private string? _errorDetail;
    private string? _failureKey;
    private bool _isDetailOpen;
    private bool _isIncluded = true;
    // Progress ranks only move forwards: reports can arrive out of order, and without this the bar
    // stepped backwards.
    private int _stageRank;
    private ICommand? _primaryCommand;
    private PrimaryAction _primaryKind;
    private string _primaryText = "";

    public ComponentRowState State
    {
        get => _state;
        set
        {
            if (!Set(ref _state, value))
            {
                return;
            }
            // Any real state change drops a caller's status line set through ShowStatus.
            _statusOverride = "";
            if (value != ComponentRowState.Failed)
            {
                // The reason is kept only while Failed. A later Failed set directly, without
                // SetFailure, shows the generic text.
                _failureKey = null;
            }
            if (value is ComponentRowState.NotInstalled or ComponentRowState.Waiting
                or ComponentRowState.Connecting)
            {
                // These states begin a new attempt, so the rank is cleared to let download reports
                // through again.
                _stageRank = 0;
            }
            RaiseStatus();
        }
    }

    public string? Version { get => _version; set { if (Set(ref _version, value)) RaiseStatus(); } }

    public bool IsBundled { get => _isBundled; set { if (Set(ref _isBundled, value)) RaiseStatus(); } }

    public string? ErrorDetail
    {
        get => _errorDetail;
        set
        {
            if (!Set(ref _errorDetail, value))
            {
                return;
            }
            Raise(nameof(HasDetail));
            if (!HasDetail)
            {
                // A detail that becomes empty also closes the fold, so no empty panel stays open.
                IsDetailOpen = false;
            }
        }
    }

    public bool HasDetail => !string.IsNullOrWhiteSpace(_errorDetail);
    /// <summary>
    /// The fold can only open while there is detail text to show.
    /// </summary>
    public bool IsDetailOpen { get => _isDetailOpen; set => Set(ref _isDetailOpen, value && HasDetail); }

    /// <summary>
    /// Records a failure as recovery guidance plus the underlying message of the exception. The message
    /// is kept for the foldable detail rather than dropped.
    /// </summary>
    public void SetFailure(Exception ex)
    {
        // The key and detail are set before State so the status raised by the setter already reads
        // the new reason.
        _failureKey = FailureKey(ex);
        ErrorDetail = ex.Message;
        State = ComponentRowState.Failed;
        // If the row was already Failed, the State setter returns early without raising. This call
        // makes a second failure still show its new reason.
        RaiseStatus();
    }

    /// <summary>
    /// What the user can do next, as a localized line, rather than the library's English exception text.
    /// A download failure of no particular kind that wraps a cause is judged by that cause.
    /// </summary>
    internal static string? FailureKey(Exception ex)
    {
        // Only a download failure of kind Unknown is unwrapped, and only when it has an inner
        // exception. An Unknown without a cause stays itself and falls to the bare
        // DownloadException arm, so the row shows the plain failed text.
        var cause = (ex is DownloadException { Kind: DownloadErrorKind.Unknown } ? ex.InnerException : null) ?? ex;
        return cause switch
        {
            // Where the library gave its own kind, that is what it determined; the others are read off
            // what is known about the failure.
            DownloadException { Kind: DownloadErrorKind.Connect or DownloadErrorKind.Timeout or DownloadErrorKind.Tls
                or DownloadErrorKind.Http or DownloadErrorKind.NotFound or DownloadErrorKind.Remote } =>
                "S.Media.Setup.Reason.Network",
            DownloadException { Kind: DownloadErrorKind.Verification } => "S.Media.Setup.Reason.Verify",
            DownloadException { Kind: DownloadErrorKind.Start } => "S.Media.Setup.Reason.Start",
            DownloadException { Kind: DownloadErrorKind.DiskFull } => "S.Media.Setup.Reason.DiskFull",
            DownloadException { Kind: DownloadErrorKind.Access } => "S.Media.Setup.Reason.Access",
            DownloadException => null,
            HttpRequestException or TimeoutException or System.Net.Sockets.SocketException
                or IOException { InnerException: System.Net.Sockets.SocketException } => "S.Media.Setup.Reason.Network",
            UnauthorizedAccessException => "S.Media.Setup.Reason.Access",
            IOException io when (io.HResult & 0xFFFF) is 39 or 112 => "S.Media.Setup.Reason.DiskFull",
            IOException => "S.Media.Setup.Reason.Disk",
            _ => null
        };
    }

    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public bool IsWorking => State is ComponentRowState.Connecting
        or ComponentRowState.Downloading or ComponentRowState.Unpacking or ComponentRowState.Verifying;
    public bool IsInstalled => State == ComponentRowState.Installed;
    public bool IsFailed => State == ComponentRowState.Failed;
    public bool ShowProgress => IsWorking || State == ComponentRowState.Waiting;
    public long ReceivedBytes => _received;
    public long TotalBytes => _total;

    public bool IsIndeterminate =>
        State is ComponentRowState.Connecting or ComponentRowState.Unpacking or ComponentRowState.Verifying;

    /// <summary>
    /// The expected download size. Hidden for a bundled one, which was never downloaded.
    /// </summary>
    public string SizeText => IsBundled ? "" :
        _total > 0 ? Format.Bytes(_total) : "";

    public bool ShowSize => !IsWorking && SizeText.Length > 0;

    public string StatusText
    {
        get
        {
            if (_statusOverride.Length > 0)
            {
                return _statusOverride;
            }
            return State switch
            {
                ComponentRowState.NotInstalled => Loc.Get("S.Media.Setup.NotInstalled"),
                ComponentRowState.Waiting => Loc.Get("S.Media.Setup.Waiting"),
                ComponentRowState.Connecting => Loc.Get("S.Media.Setup.Connecting"),
                ComponentRowState.Downloading => _total > 0
                    ? Loc.Format("S.Media.Setup.Downloading", Format.Bytes(_received), Format.Bytes(_total),
                        Loc.Percent(Math.Clamp(_received / (double)_total, 0, 1)))
                    : Loc.Format("S.Media.Setup.DownloadingUnknown", Format.Bytes(_received)),
                ComponentRowState.Unpacking => Loc.Get("S.Media.Setup.Unpacking"),
                ComponentRowState.Verifying => Loc.Get("S.Media.Setup.Verifying"),
                ComponentRowState.Installed => IsBundled ? Loc.Get("S.Media.Setup.Bundled") :
                    string.IsNullOrWhiteSpace(Version) ? Loc.Get("S.Media.Setup.Installed") :
                    Loc.Format("S.Media.Setup.InstalledVersion", Version),
                // The recovery steps, not the library's own English remark, which sits behind the
                // foldable detail.
                ComponentRowState.Failed => _failureKey is not null
                    ? Loc.Format("S.Media.Setup.FailedReason", Loc.Get(_failureKey))
                    : Loc.Get("S.Media.Setup.Failed"),
                ComponentRowState.Cancelled => Loc.Get("S.Media.Setup.Cancelled"),
                _ => ""
            };
        }
    }

    /// <summary>
    /// Shows a status line of the caller's own in place of the state's text until the state changes.
    /// </summary>
    public void ShowStatus(string text)
    {
        _statusOverride = text;
        Raise(nameof(StatusText));
    }

    /// <summary>
    /// Turns the component's progress reports into the row presented here. The bar never moves back to
    /// an earlier stage, because reports can arrive out of order.
    /// </summary>
    public void Report(ComponentProgress p)
    {
        var rank = p.Stage switch
        {
            "download" => 1,
            "extract" => 2,
            "verify" => 3,
            _ => 1
        };
        // Late reports after a terminal state are dropped. Without this, a stray download report
        // could turn an Installed or Cancelled row back into Downloading.
        if (rank < _stageRank || State is ComponentRowState.Installed or ComponentRowState.Failed or ComponentRowState.Cancelled)
        {
            return;
        }
        _stageRank = rank;
        switch (rank)
        {
            case 1:
                _received = Math.Max(0, p.Received);
                // A report without a total keeps the size already known, at first the catalog's
                // expected size.
                if (p.Total > 0)
                {
                    _total = p.Total;
                }
                // For example, 5 MiB received of 20 MiB gives 0.25. A count above the total is
                // held at 1, and an unknown total shows an empty bar.
                Progress = _total > 0 ? Math.Clamp(_received / (double)_total, 0, 1) : 0;
                SetStage(ComponentRowState.Downloading);
                Raise(nameof(StatusText));
                Raise(nameof(SizeText));
                Raise(nameof(ShowSize));
                break;
            case 2:
                Progress = 1;
                SetStage(ComponentRowState.Unpacking);
                break;
            default:
                Progress = 1;
                SetStage(ComponentRowState.Verifying);
                break;
        }
    }

    /// <summary>Moves to a progress stage without the setter's reset of the stage rank.</summary>
    private void SetStage(ComponentRowState state)
    {
        if (_state == state)
        {
            return;
        }
        _state = state;
        _statusOverride = "";
        Raise(nameof(State));
        RaiseStatus();
    }

    /// <summary>
    /// Reads the component's current state from the manager, including whether it is the bundled copy.
    /// </summary>
    public void Refresh(IComponentManager components)
    {
        var status = components.GetStatus(Kind);
        // IsBundled and Version are set before State. If the state does not change, their own
        // setters still refresh the status.
        IsBundled = status.Installed && status.Path is not null &&
                    IsUnder(status.Path, AppPaths.BundledToolsDir);
        // The bundled marker is removed from the version because a bundled row shows its own
        // status text.
        Version = status.Version?.Replace(" (bundled)", "", StringComparison.Ordinal);
        State = status.Installed ? ComponentRowState.Installed : ComponentRowState.NotInstalled;
    }

    private static bool IsUnder(string path, string folder)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing separator keeps a sibling folder that shares the prefix, such as
            // "tools2" beside "tools", from counting as inside.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the state together with the byte counts and starts the stage ranking over.
    /// </summary>
    public void SetState(ComponentRowState state, long received, long total)
    {
        _received = received;
        _total = total;
        // A total of zero gives an empty bar rather than a division by zero.
        Progress = total > 0 ? received / (double)total : 0;
        // The rank is cleared here, because the State setter clears it only for some states and
        // not at all when the state is unchanged.
        _stageRank = 0;
        State = state;
        Raise(nameof(StatusText));
        Raise(nameof(SizeText));
    }

    /// <summary>
    /// StatusText is computed, so a state change has to announce it whether the state arrived through
    /// the setter or was set directly by the progress stages. The work flags go with it so the
    /// progress bar and the other indicators track the same change.
    /// </summary>
    internal void RaiseStatus()
    {
        Raise(nameof(StatusText));
        Raise(nameof(ReceivedBytes));
        Raise(nameof(TotalBytes));
        Raise(nameof(IsWorking));
        Raise(nameof(IsInstalled));
        Raise(nameof(IsFailed));
        Raise(nameof(ShowProgress));
        Raise(nameof(IsIndeterminate));
        Raise(nameof(HasPrimary));
        Raise(nameof(SizeText));
        Raise(nameof(ShowSize));
    }

    /// <summary>
    /// Re-announces the bindings that carry localized row strings, for a language change, together with
    /// the computed status.
    /// </summary>
    internal void RaiseTexts()
    {
        Raise(nameof(Description));
        Raise(nameof(ProjectAutomationName));
        Raise(nameof(ProgressAutomationName));
        Raise(nameof(PrimaryAutomationName));
        RaiseStatus();
    }
}
