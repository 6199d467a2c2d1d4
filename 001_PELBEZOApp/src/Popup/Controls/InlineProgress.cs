using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Pelbezo.App.Controls;

/// <summary>
/// The thin progress bar drawn on download list rows.
///
/// Value changes ease toward the new value at 30 fps; backwards jumps,
/// large jumps and steps too small to see snap instead. Animated states
/// share one stripe clock, held only while the bar is loaded and visible.
/// </summary>
public sealed class InlineProgress : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(InlineProgress),
            new FrameworkPropertyMetadata(0d, OnValueChanged, CoerceUnit));

    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(ProgressVisualState), typeof(InlineProgress),
            new FrameworkPropertyMetadata(ProgressVisualState.None,
                FrameworkPropertyMetadataOptions.AffectsRender, OnStateChanged));

    /// <summary>
    /// The value actually rendered — eases toward <see cref="Value"/>.
    /// </summary>
    private static readonly DependencyProperty DisplayValueProperty =
        DependencyProperty.Register(nameof(DisplayValue), typeof(double), typeof(InlineProgress),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    // Brushes are supplied by the theme styles.
    public static readonly DependencyProperty TrackBrushProperty = RegBrush(nameof(TrackBrush));
    public static readonly DependencyProperty FillBrushProperty = RegBrush(nameof(FillBrush));
    public static readonly DependencyProperty FillHighlightBrushProperty = RegBrush(nameof(FillHighlightBrush));
    public static readonly DependencyProperty PausedBrushProperty = RegBrush(nameof(PausedBrush));
    public static readonly DependencyProperty ErrorBrushProperty = RegBrush(nameof(ErrorBrush));
    public static readonly DependencyProperty CompleteBrushProperty = RegBrush(nameof(CompleteBrush));
    public static readonly DependencyProperty ProcessingBrushProperty = RegBrush(nameof(ProcessingBrush));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(InlineProgress),
            new FrameworkPropertyMetadata(2d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AnimateValueProperty =
        DependencyProperty.Register(nameof(AnimateValue), typeof(bool), typeof(InlineProgress),
            new PropertyMetadata(true));

    static InlineProgress()
    {
        SnapsToDevicePixelsProperty.OverrideMetadata(typeof(InlineProgress),
            new FrameworkPropertyMetadata(true));
        // Natural strip height when nothing else sizes the control.
        HeightProperty.OverrideMetadata(typeof(InlineProgress),
            new FrameworkPropertyMetadata(6d));
    }

    public InlineProgress()
    {
        Loaded += (_, _) => UpdateSubscription();
        Unloaded += (_, _) => UpdateSubscription(forceOff: true);
        IsVisibleChanged += (_, _) => UpdateSubscription();
    }

    /// <summary>Progress in [0, 1]. Out-of-range sources clamp instead of throwing.</summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    /// <summary>
    /// Rendering state. <see cref="ProgressVisualState.None"/> and
    /// <see cref="ProgressVisualState.Hidden"/> draw only the track.
    /// </summary>
    public ProgressVisualState State { get => (ProgressVisualState)GetValue(StateProperty); set => SetValue(StateProperty, value); }

    public Brush? TrackBrush { get => (Brush?)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public Brush? FillBrush { get => (Brush?)GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }
    public Brush? FillHighlightBrush { get => (Brush?)GetValue(FillHighlightBrushProperty); set => SetValue(FillHighlightBrushProperty, value); }
    public Brush? PausedBrush { get => (Brush?)GetValue(PausedBrushProperty); set => SetValue(PausedBrushProperty, value); }
    public Brush? ErrorBrush { get => (Brush?)GetValue(ErrorBrushProperty); set => SetValue(ErrorBrushProperty, value); }
    public Brush? CompleteBrush { get => (Brush?)GetValue(CompleteBrushProperty); set => SetValue(CompleteBrushProperty, value); }
    public Brush? ProcessingBrush { get => (Brush?)GetValue(ProcessingBrushProperty); set => SetValue(ProcessingBrushProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    /// <summary>
    /// Ease value changes instead of jumping. <c>false</c> snaps every
    /// change straight to the new value.
    /// </summary>
    public bool AnimateValue { get => (bool)GetValue(AnimateValueProperty); set => SetValue(AnimateValueProperty, value); }

    internal double DisplayValue => (double)GetValue(DisplayValueProperty);

    /// <summary>
    /// States that draw the moving stripes and hold the shared stripe clock.
    /// </summary>
    internal static bool IsAnimatedState(ProgressVisualState s) =>
        s is ProgressVisualState.Downloading or ProgressVisualState.Connecting
          or ProgressVisualState.Processing;

    // --- metadata callbacks ------------------------------------------------

    private static object? CoerceUnit(DependencyObject d, object? v)
    {
        var x = (double)v!;
        return double.IsNaN(x) ? 0d : Math.Clamp(x, 0d, 1d);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (InlineProgress)d;
        var target = (double)e.NewValue;
        var current = bar.DisplayValue;
        // Backwards jumps, large jumps and steps too small to see snap,
        // as do disabled animations and bars that are not loaded.
        if (!bar.AnimateValue || !Motion.AnimationsEnabled || !bar.IsLoaded
            || Math.Abs(target - current) > 0.25 || target < current
            || bar.StepPixels(target - current) < MinAnimatedStepPixels)
        {
            bar.BeginAnimation(DisplayValueProperty, null);
            bar.SetValue(DisplayValueProperty, target);
            return;
        }

        var animation = new DoubleAnimation(current, target, Motion.Value)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        // 30 Hz: frames above that are sub-pixel interpolation nobody sees.
        Timeline.SetDesiredFrameRate(animation, 30);
        // HandoffBehavior.SnapshotAndReplace — each report retargets from
        // wherever the displayed value currently is, no restart stutter.
        bar.BeginAnimation(DisplayValueProperty, animation);
    }

    /// <summary>On-screen size of a value change, in device pixels.</summary>
    internal double StepPixels(double delta) =>
        Math.Abs(delta) * ActualWidth * VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>
    /// Below this many device pixels a value change does not animate.
    /// </summary>
    internal const double MinAnimatedStepPixels = 2;

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((InlineProgress)d).UpdateSubscription();

    // --- animation subscription -------------------------------------------

    private bool _subscribed;

    private void UpdateSubscription(bool forceOff = false)
    {
        // An invisible or unloaded bar must not hold the shared stripe
        // clock — one forgotten subscriber would keep it ticking forever.
        var want = !forceOff && IsLoaded && IsVisible && IsAnimatedState(State);
        if (want == _subscribed) return;
        _subscribed = want;
        if (want) StripeClock.Subscribe();
        else StripeClock.Unsubscribe();
    }

    // --- layout -----------------------------------------------------------

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 64 : availableSize.Width,
            Math.Min(double.IsNaN(Height) ? 6 : Height, availableSize.Height));

    // --- render -----------------------------------------------------------

    // Cached rounded clip, rebuilt only when the bounds or radius change.
    private Geometry? _clip;
    private Rect _clipBounds;
    private double _clipRadius;

    /// <summary>The last clip geometry built.</summary>
    internal Geometry? CachedClip => _clip;

    private Geometry RoundedClip(Rect bounds, double radius)
    {
        if (_clip is not null && _clipBounds == bounds && _clipRadius == radius) return _clip;
        var g = new RectangleGeometry(bounds, radius, radius);
        g.Freeze();
        _clip = g;
        _clipBounds = bounds;
        _clipRadius = radius;
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var scale = VisualTreeHelper.GetDpi(this);
        var hairline = 1d / scale.DpiScaleY;
        var radius = Math.Min(CornerRadius, h / 2);
        var bounds = new Rect(0, 0, w, h);

        // Track first, then the fill on top.
        if (TrackBrush is { } track)
            dc.DrawRoundedRectangle(track, null, bounds, radius, radius);

        var state = State;
        if (state is ProgressVisualState.None or ProgressVisualState.Hidden) return;

        var fraction = state == ProgressVisualState.Completed ? 1d : DisplayValue;
        // Connecting and empty Processing draw a full-width soft fill;
        // an error at 0 % fills the bar too.
        var indeterminateFill =
            state == ProgressVisualState.Connecting ||
            (state == ProgressVisualState.Processing && fraction <= 0);
        if (indeterminateFill) fraction = 1;
        if (state == ProgressVisualState.Error && fraction <= 0) fraction = 1;

        var x = Snap(w * fraction, scale.DpiScaleX);
        if (x <= 0) return;
        x = Math.Max(x, Math.Min(w, 2 * radius + hairline));

        var fillBounds = new Rect(0, 0, x, h);
        var fill = state switch
        {
            ProgressVisualState.Downloading => FillBrush,
            ProgressVisualState.Paused => PausedBrush,
            ProgressVisualState.Error => ErrorBrush,
            ProgressVisualState.Completed => CompleteBrush ?? FillBrush,
            ProgressVisualState.Connecting or ProgressVisualState.Processing => ProcessingBrush,
            _ => FillBrush,
        };
        if (fill is null) return;

        // The fill, highlight and stripes share one rounded clip.
        dc.PushClip(RoundedClip(bounds, radius));
        if (indeterminateFill) dc.PushOpacity(0.55);
        dc.DrawRectangle(fill, null, fillBounds);
        if (indeterminateFill) dc.Pop();

        if (state is ProgressVisualState.Downloading or ProgressVisualState.Completed)
            if (FillHighlightBrush is { } highlight && h >= 4)
                // Hairline highlight along the top of the fill.
                dc.DrawRectangle(highlight, null, new Rect(0, 0, x, hairline));

        if (IsAnimatedState(state))
            dc.DrawRectangle(StripeClock.StripeBrush, null, fillBounds);
        dc.Pop();
    }

    /// <summary>
    /// Rounds to whole device pixels.
    /// </summary>
    private static double Snap(double v, double scale) => Math.Round(v * scale) / scale;

    private static DependencyProperty RegBrush(string name) =>
        // No default — the theme styles supply the brushes.
        DependencyProperty.Register(name, typeof(Brush), typeof(InlineProgress),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));
}
