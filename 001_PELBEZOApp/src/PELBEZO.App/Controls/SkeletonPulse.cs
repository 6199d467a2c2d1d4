/*
 * Gives an element's Opacity the clock from StripeClock.PulseClock while the attached IsActive
 * flag is true and the element is loaded. Setting the flag hooks Loaded and Unloaded to Apply and
 * Release, and clearing it releases at once.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Pelbezo.App.Controls;

/// <summary>
/// Puts an element onto the <b>shared pulse clock</b> while it is loaded,
/// and lets it go again when it leaves.
/// </summary>
public static class SkeletonPulse
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsActive", typeof(bool), typeof(SkeletonPulse),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsActive(DependencyObject d) => (bool)d.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject d, bool v) => d.SetValue(IsActiveProperty, v);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
            return;

        // Unhooking first means setting true repeatedly never stacks duplicate handlers; removing
        // an absent handler does nothing.
        fe.Loaded -= Apply;
        fe.Unloaded -= Release;

        // An element that is already loaded gets no further Loaded event, so the clock is applied
        // straight away.
        if ((bool)e.NewValue) { fe.Loaded += Apply; fe.Unloaded += Release; if (fe.IsLoaded) Apply(fe, new RoutedEventArgs()); }
        else                    Release(fe, new RoutedEventArgs());
    }

    private static void Apply(object sender, RoutedEventArgs e)
    {
        var fe = (FrameworkElement)sender;
        var clock = StripeClock.PulseClock;
        // With no clock available, the element is left untouched and SetAnimate is not called.
        if (clock is null) return;

        StripeClock.SetAnimate(fe, true);
        fe.ApplyAnimationClock(UIElement.OpacityProperty, clock, HandoffBehavior.SnapshotAndReplace);
    }

    private static void Release(object sender, RoutedEventArgs e)
    {
        var fe = (FrameworkElement)sender;
        // A null clock detaches the animation, so Opacity goes back to its base value.
        fe.ApplyAnimationClock(UIElement.OpacityProperty, clock: null);
        StripeClock.SetAnimate(fe, false);
    }
}
