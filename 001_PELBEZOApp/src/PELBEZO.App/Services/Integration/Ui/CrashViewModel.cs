namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>
/// The crash window's model: the report, and the buttons (continue when the app can go on,
/// restart when it can start again, close, copy the report, open the log).
/// </summary>
internal sealed class CrashViewModel : ViewModelBase
{
    /// <summary>How long "Copied" shows after the report was copied.</summary>
    private static readonly TimeSpan CopiedShown = TimeSpan.FromSeconds(2);

    private readonly TimeProvider _time;
    private ITimer? _copiedTimer;
    private bool _isCopied;

    /// <param name="choose">Closes the window with the choice.</param>
    /// <param name="copy">Puts the report's text on the clipboard.</param>
    /// <param name="openLog">Opens the log file.</param>
    /// <param name="time">The clock that hides "Copied" again; the system's when null.</param>
    public CrashViewModel(CrashReport report, Action<CrashChoice> choose, Action<string> copy, Action<string> openLog,
        TimeProvider? time)
    {
        Report = report;
        _time = time ?? TimeProvider.System;
        ContinueCommand = new RelayCommand(() => choose(CrashChoice.Continue), () => report.CanContinue);
        RestartCommand = new RelayCommand(() => choose(CrashChoice.Restart), () => report.CanRestart);
        CloseCommand = new RelayCommand(() => choose(CrashChoice.Close));
        CopyCommand = new RelayCommand(() =>
        {
            copy(report.Text);
            ShowCopied();
        });
        OpenLogCommand = new RelayCommand(() => openLog(report.LogPath));
    }

    public CrashReport Report { get; }
    public string Summary => Report.Summary;
    public string Detail => Report.Detail;
    public string LogPath => Report.LogPath;
    public bool CanContinue => Report.CanContinue;
    public bool CanRestart => Report.CanRestart;
    public bool DownloadsNotSaved => !Report.DownloadsSaved;

    /// <summary>True for a short while after the report was copied.</summary>
    public bool IsCopied
    {
        get => _isCopied;
        private set => Set(ref _isCopied, value);
    }

    public RelayCommand ContinueCommand { get; }
    public RelayCommand RestartCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand OpenLogCommand { get; }

    /// <summary>Shows "Copied" and hides it again after a moment.</summary>
    public void ShowCopied()
    {
        IsCopied = true;
        _copiedTimer?.Dispose();
        _copiedTimer = _time.CreateTimer(_ => IsCopied = false, null, CopiedShown, Timeout.InfiniteTimeSpan);
    }
}
