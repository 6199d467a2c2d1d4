namespace Pelbezo.App.Controls;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// One shared animation loop for everything in the app that stripes. There is
/// exactly one clock, and a host subscribes while it is both loaded and
/// actually visible.
/// </summary>
/// <remarks>
/// Both the stripe drift and the indeterminate pulse live here, and both stop
/// together when there is nothing animating: the drift is unbegun, the pulse
/// is paused so it resumes where it stopped.
/// </remarks>
public static class StripeClock
{
    /// <summary>
    /// Attached: while true, the element holds a subscription to the shared
    /// clock for as long as it is loaded and visible.
    /// </summary>
    public static readonly DependencyProperty AnimateProperty =
        DependencyProperty.RegisterAttached("Animate", typeof(bool), typeof(StripeClock), new PropertyMetadata(false, OnAnimateChanged));

    /// <summary>
    /// Remembers what this element last declared, so repeated Loaded or visibility events never
    /// count one host twice.
    /// </summary>
    static readonly DependencyProperty SubscribedProperty =
        DependencyProperty.RegisterAttached("Subscribed", typeof(bool), typeof(StripeClock), new PropertyMetadata(false));

    /// <summary>
    /// Per-thread state: each UI thread builds its own brush, transform and pulse, because these
    /// objects belong to the thread that created them.
    /// </summary>
    [ThreadStatic] static LinearGradientBrush? _stripes;
    [ThreadStatic] static TranslateTransform? _translate;
    [ThreadStatic] static AnimationClock? _pulse;

    /// <summary>How many animated controls want the shared clock right now.</summary>
    [ThreadStatic] static int _subscribers;

    /// <summary>
    /// Hosts that have declared themselves not presentable. Stripes animate
    /// only while some window is not among them.
    /// </summary>
    [ThreadStatic] static HashSet<object>? _hiddenHosts;

    /// <summary>Whether the clock is currently driving animation.</summary>
    [ThreadStatic] static bool _running;

    /// <summary>
    /// Diagonal stripes over the accent fill. Every consumer shares one brush;
    /// what moves is the transform the clock drives, not this.
    /// </summary>
    public static Brush StripeBrush
    {
        get
        {
            if (_stripes is null)
            {
                _translate = new TranslateTransform();

                var stripe = Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF);

                // Absolute mapping with Repeat tiles the 0→(10,10) band across any element size.
                // The paired stops at 0.5 give a hard edge: half translucent white, half clear.
                _stripes = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    SpreadMethod = GradientSpreadMethod.Repeat,
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(10, 10),
                    Transform = _translate,
                    GradientStops =
                    [
                        new GradientStop(stripe, 0.0),
                        new GradientStop(stripe, 0.5),
                        new GradientStop(Colors.Transparent, 0.5),
                        new GradientStop(Colors.Transparent, 1.0),
                    ],
                };
                // A setting change re-runs here, so a host already entered when
                // the user turns animations off stops animating too - not just
                // new ones.
                Motion.Changed += (_, _) => Update();
            }

            return _stripes;
        }
    }

    /// <summary>Opacity 1.0&#8594;0.45, 800&#8204;ms, autoreversing.</summary>
    public static AnimationClock? PulseClock
    {
        get
        {
            // With animations off, callers get no clock at all.
            if (!Motion.AnimationsEnabled) return null;

            if (_pulse is null)
            {
                var anim = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(800))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                };
                Timeline.SetDesiredFrameRate(anim, 30);

                _pulse = anim.CreateClock();
                // A pulse built while the clock is idle starts paused, to match the shared state.
                if (!_running) _pulse.Controller?.Pause();
            }

            return _pulse;
        }
    }

    /// <summary>Whether the shared clock is currently animating.</summary>
    public static bool IsRunning => _running;

    /// <summary>Number of animated hosts - exposed for diagnostics.</summary>
    internal static int Subscribers => _subscribers;

    // -- subscription -------------------------------------------------------

    public static bool GetAnimate(DependencyObject d) => (bool)d.GetValue(AnimateProperty);
    public static void SetAnimate(DependencyObject d, bool v) => d.SetValue(AnimateProperty, v);

    static void OnAnimateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;

        // Detach before attaching, so setting Animate to true twice still leaves one handler of
        // each kind.
        fe.Loaded -= OnAnimatedElementChanged;
        fe.Unloaded -= OnAnimatedElementChanged;
        fe.IsVisibleChanged -= OnAnimatedVisibilityChanged;

        if ((bool)e.NewValue)
        {
            fe.Loaded += OnAnimatedElementChanged;
            fe.Unloaded += OnAnimatedElementChanged;
            fe.IsVisibleChanged += OnAnimatedVisibilityChanged;
        }

        // Sync now as well, so that turning Animate off releases a subscription the element
        // already holds.
        SyncSubscription(fe);
    }

    static void OnAnimatedElementChanged(object sender, RoutedEventArgs e)
        => SyncSubscription((FrameworkElement)sender);

    static void OnAnimatedVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        => SyncSubscription((FrameworkElement)sender);

    /// <summary>
    /// Subscribe while attached and visible, release the instant either stops
    /// being true. Tracks what it last declared so
    /// Load/Visible/Hidden/Unload in any order cannot end up with two counts
    /// for one host.
    /// </summary>
    static void SyncSubscription(FrameworkElement fe)
    {
        var want = GetAnimate(fe) && fe.IsLoaded && fe.IsVisible;
        if (want == (bool)fe.GetValue(SubscribedProperty)) return;

        fe.SetValue(SubscribedProperty, want);
        if (want) Subscribe();
        else Unsubscribe();
    }

    /// <summary>
    /// Register interest in animation. Consumers should normally use
    /// <see cref="AnimateProperty"/> instead. Each call must pair with
    /// <see cref="Unsubscribe"/>.
    /// </summary>
    public static void Subscribe()
    {
        _subscribers++;
        Update();
    }

    public static void Unsubscribe()
    {
        // An unmatched Unsubscribe cannot drive the count below zero.
        if (_subscribers > 0) _subscribers--;
        Update();
    }

    /// <summary>
    /// Declare whether <paramref name="host"/> is currently presentable. The
    /// clock runs only while some window has not been declared hidden.
    /// </summary>
    public static void SetHostPresentable(object host, bool presentable)
    {
        // Hosts are tracked by identity, whatever their Equals does.
        _hiddenHosts ??= new(ReferenceEqualityComparer.Instance);
        // Add and Remove report a real change, so a duplicate declaration triggers no Update.
        if (presentable ? _hiddenHosts.Remove(host) : _hiddenHosts.Add(host))
            Update();
    }

    /// <summary>A host whose window closed leaves the set with it.</summary>
    public static void RemoveHost(object host)
    {
        if (_hiddenHosts?.Remove(host) == true)
            Update();
    }

    /// <summary>
    /// Whether any window of the application has not been declared hidden.
    /// With no application, no windows, or when called off the dispatcher
    /// thread, the answer is presentable.
    /// </summary>
    static bool AnyHostPresentable()
    {
        var app = Application.Current;
        if (app is null || app.Dispatcher.Thread != System.Threading.Thread.CurrentThread) return true;

        if (app.Windows.Count == 0) return true;

        // Any window missing from the hidden set is enough to keep the clock running.
        foreach (Window w in app.Windows)
            if (_hiddenHosts is null || !_hiddenHosts.Contains(w))
                return true;
        return false;
    }

    /// <summary>
    /// Drive the one clock. Runs on subscription changes, host presentability
    /// changes and <see cref="Motion"/> changes, so turning animations off
    /// also stops a clock that is already running.
    /// </summary>
    static void Update()
    {
        var want = _subscribers > 0 && Motion.AnimationsEnabled && AnyHostPresentable();
        // Acts only on a transition, so redundant calls never restart the drift from zero.
        if (want == _running) return;
        _running = want;

        _ = StripeBrush; // materialize before anyone resumes a clock
        // A frozen transform cannot be animated, so the drift is skipped rather than begun on it.
        var shared = !_translate!.IsFrozen;

        if (want)
        {
            // The gradient vector (10,10) gives a stripe value of (x+y)/20, so the pattern repeats
            // every 20 px along X. Driving X from 0 to 20 moves exactly one period, and each 900
            // ms loop joins without a jump.
            var anim = new DoubleAnimation(0, 20, TimeSpan.FromMilliseconds(900))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Timeline.SetDesiredFrameRate(anim, 30);
            if (shared) _translate!.BeginAnimation(TranslateTransform.XProperty, anim);
            _pulse?.Controller?.Resume();
        }
        else
        {
            // A null animation removes the drift, and X falls back to its base value.
            if (shared) _translate!.BeginAnimation(TranslateTransform.XProperty, null);
            // Pausing, not stopping, lets the pulse resume at the opacity where it halted.
            _pulse?.Controller?.Pause();
        }
    }
}
