using System.Windows.Threading;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
///     The countdown before the machine is put to sleep, hibernated, or shut
///     down when the queue finishes. The window gives the user time to
///     cancel, and "Now" skips the wait.
/// </summary>
public sealed class PowerCountdownViewModel : ViewModelBase
{
    public const int DefaultSeconds = 30;

    /// <summary>
    ///     With <paramref name="startTimer"/> false no timer runs, and the
    ///     countdown moves only through <see cref="Step"/>. With
    ///     <paramref name="skipCountdown"/> false "Now" is not offered.
    /// </summary>
    public PowerCountdownViewModel(CompletionAction action, int seconds = DefaultSeconds,
        bool startTimer = true, bool skipCountdown = true)
    {
        CanSkipCountdown = skipCountdown;
        Action = action;
        TotalSeconds = Math.Max(1, seconds);
        _secondsLeft = TotalSeconds;
        NowCommand = new RelayCommand(() => Finish(true), () => CanSkipCountdown);
        CancelCommand = new RelayCommand(() => Finish(false));
        if (!startTimer) return;
        _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += (_, _) => Step();
        _timer.Start();
    }

    public RelayCommand NowCommand { get; }

    /// <summary>Whether "Now" skips the wait.</summary>
    public bool CanSkipCountdown { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    ///     What is about to happen, after the countdown.
    /// </summary>
    public CompletionAction Action { get; }

    /// <summary>
    ///     <c>true</c> to go ahead, <c>false</c> when cancelled. Null until
    ///     that is decided.
    /// </summary>
    public bool? Result { get; private set; }

    public int TotalSeconds { get; }

    private int _secondsLeft;
    public int SecondsLeft => _secondsLeft;

    public string Title => Loc.Get(Action switch
    {
        CompletionAction.Sleep => "S.Dl.Power.SleepTitle",
        CompletionAction.Hibernate => "S.Dl.Power.HibernateTitle",
        _ => "S.Dl.Power.ShutdownTitle"
    });

    public string Message => Loc.Format(Action switch
    {
        CompletionAction.Sleep => "S.Dl.Power.SleepIn",
        CompletionAction.Hibernate => "S.Dl.Power.HibernateIn",
        _ => "S.Dl.Power.ShutdownIn"
    }, _secondsLeft);

    public string NowText => Loc.Get(Action switch
    {
        CompletionAction.Sleep => "S.Dl.Power.SleepNow",
        CompletionAction.Hibernate => "S.Dl.Power.HibernateNow",
        _ => "S.Dl.Power.ShutdownNow"
    });

    public void Step()
    {
        if (Result is not null) return;
        _secondsLeft = Math.Max(0, _secondsLeft - 1);
        Raise(nameof(SecondsLeft), nameof(Message));
        if (_secondsLeft == 0) Finish(true);
    }

    private void Finish(bool go)
    {
        if (Result is not null) return;
        Result = go;
        _timer?.Stop();
        Interaction.Close(go);
    }

    protected override void OnDisposed() => _timer?.Stop();

    private readonly DispatcherTimer? _timer;

    /// <summary>
    ///     The dialog carrying this page, or <see cref="NullInteraction"/> when none
    ///     is set.
    /// </summary>
    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;
}
