using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Pelbezo.App.Localization;
using Pelbezo.Core.Models;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>
/// The programmatic model behind the power countdown window. It is separated
/// from the window so the last-second race between Cancel and the timer is
/// deterministic under test.
/// </summary>
internal sealed class PowerCountdownViewModel : ViewModelBase
{
    private readonly TimeProvider _time;
    private readonly DateTimeOffset _deadline;
    private readonly TimeSpan _countdown;
    private int _secondsLeft;
    private bool _finished;

    public PowerCountdownViewModel(CompletionAction action, string queueName, TimeSpan countdown, TimeProvider? time = null)
    {
        Action = action;
        QueueName = queueName;
        _time = time ?? TimeProvider.System;
        // A zero or negative countdown becomes one second, so the window never resolves before it
        // has been shown.
        _countdown = countdown > TimeSpan.Zero ? countdown : TimeSpan.FromSeconds(1);
        _deadline = _time.GetUtcNow() + _countdown;
        // Rounded up so a part second still shows: 2.4 s displays as 3.
        _secondsLeft = (int)Math.Ceiling(_countdown.TotalSeconds);
        RunNowCommand = new RelayCommand(() => Finish(true));
        CancelCommand = new RelayCommand(() => Finish(false));
    }

    public CompletionAction Action { get; }
    public string QueueName { get; }
    public RelayCommand RunNowCommand { get; }
    public RelayCommand CancelCommand { get; }

    public event Action<bool>? Finished;

    public bool IsFinished => _finished;
    public int SecondsLeft => _secondsLeft;

    /// <summary>The share of the countdown that is left (for the progress ring).</summary>
    public double Remaining => Math.Clamp(100d * _secondsLeft / Math.Max(1, Math.Ceiling(_countdown.TotalSeconds)), 0, 100);

    public string Title => Loc.Get("S.Power.Title");
    public string Headline => Loc.Get(Key("Headline"));
    /// <summary>
    /// Minutes and zero-padded seconds, for example 75 → "1:15".
    /// </summary>
    public string Countdown => string.Create(CultureInfo.InvariantCulture, $"{_secondsLeft / 60}:{_secondsLeft % 60:00}");
    public string CountdownName => Loc.Format("S.Power.TimeLeft", Countdown);
    public string Message => Loc.Format(Key("Message"), QueueName);
    public string RunNowText => Loc.Get(Key("Now"));
    public string CancelText => Loc.Get("S.Common.Cancel");

    public string GlyphKey => Action switch
    {
        CompletionAction.Hibernate => "I.Hibernate",
        CompletionAction.Sleep => "I.Moon",
        CompletionAction.Exit => "I.Exit",
        _ => "I.Power",
    };

    private string Key(string part)
    {
        var action = Action switch
        {
            CompletionAction.Hibernate => "Hibernate",
            CompletionAction.Sleep => "Sleep",
            CompletionAction.Exit => "Exit",
            _ => "Shutdown",
        };
        return "S.Power." + part + "." + action;
    }

    /// <summary>Moves the countdown one beat forward.</summary>
    public void Tick()
    {
        if (_finished) return;
        // Remaining time comes from the fixed deadline rather than from counting ticks, so a late
        // or dropped timer tick cannot stretch the countdown. Past the deadline it stays at 0.
        var left = (int)Math.Ceiling(Math.Max(0, (_deadline - _time.GetUtcNow()).TotalSeconds));
        if (left != _secondsLeft)
        {
            _secondsLeft = left;
            Raise(nameof(SecondsLeft));
            Raise(nameof(Remaining));
            Raise(nameof(Countdown));
            Raise(nameof(CountdownName));
        }
        // Reaching zero resolves as "run", the same result as Run now.
        if (left <= 0) Finish(true);
    }

    /// <summary>
    /// The display is localized and must follow a language change while the
    /// countdown is running. The timing state is deliberately left alone.
    /// </summary>
    public void Refresh() => RaiseAll();

    /// <summary>Resolves the countdown exactly once.</summary>
    public void Finish(bool run)
    {
        if (_finished) return;
        // The flag is set before anything is raised or invoked. A handler that closes the window
        // re-enters Finish(false) through OnClosed and returns here, so the first result wins.
        _finished = true;
        Raise(nameof(IsFinished));
        Finished?.Invoke(run);
    }
}

/// <summary>
/// The countdown shown before a power action, so the person can cancel it.
/// Unlike a message box this appears wherever the work is (where the user is
/// watching the progress), and it is safe to leave.
/// </summary>
public partial class PowerCountdownWindow : Controls.PelbezoWindow
{
    private readonly DispatcherTimer _timer;
    private PowerCountdownViewModel? _vm;

    public PowerCountdownWindow()
    {
        InitializeComponent();
        // Polling every 250 ms lets the shown second change within a quarter second of the real
        // boundary.
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => _vm?.Tick();
        DataContextChanged += (_, _) => Attach(DataContext as PowerCountdownViewModel);
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        Closed += OnClosed;
    }

    private void Attach(PowerCountdownViewModel? vm)
    {
        // Drop the previous model's handler so a replaced DataContext can no longer close this
        // window.
        if (_vm is not null) _vm.Finished -= OnFinished;
        _vm = vm;
        if (vm is null) return;
        vm.Finished += OnFinished;
        Glyph.Glyph = TryFindResource(vm.GlyphKey) as Controls.IconGlyph;
    }

    internal void StartCountdown() => _timer.Start();

    private void OnFinished(bool run)
    {
        _timer.Stop();
        if (IsLoaded) Close();
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => _vm?.Refresh();

    private void OnClosed(object? sender, EventArgs e)
    {
        _timer.Stop();
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        // Unsubscribed first, so the Finish(false) below does not call back into Close on a window
        // that is already closing. If the countdown already finished, that call does nothing.
        if (_vm is not null) _vm.Finished -= OnFinished;
        _vm?.Finish(false);
    }

    /// <summary>Shows the countdown and returns whether it ran to completion.</summary>
    internal static Task<bool> ShowAsync(Window? owner, CompletionAction action, string queueName, TimeSpan countdown)
    {
        var vm = new PowerCountdownViewModel(action, queueName, countdown);
        // Continuations run asynchronously so the awaiting code does not run inside a timer tick
        // or the Closed handler. TrySetResult ignores any second result.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        vm.Finished += run => done.TrySetResult(run);

        var window = new PowerCountdownWindow { DataContext = vm };
        // An owner that is not visible would place the window out of sight, so it is centred on
        // screen instead.
        if (owner is not null && owner.IsVisible) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
        window.Activate();
        // The deadline was fixed when the model was built, so time spent showing the window counts
        // toward the countdown.
        window.StartCountdown();
        return done.Task;
    }
}
