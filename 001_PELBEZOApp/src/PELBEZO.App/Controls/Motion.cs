using System.ComponentModel;
using System.Windows;

namespace Pelbezo.App.Controls;

/// <summary>
/// The app's animation switch and timings. Animations run only while Windows' "animation effects" setting is
/// on and nothing has called <see cref="Disable"/> (the snapshot tool does, so its pictures never catch a
/// half-finished fade). <see cref="Changed"/> lets a running animation stop when the setting goes off.
/// </summary>
public static class Motion
{
    private static bool _disabled;

    static Motion()
    {
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    /// <summary>Raised when <see cref="AnimationsEnabled"/> may have changed.</summary>
    public static event EventHandler? Changed;

    public static bool AnimationsEnabled => !_disabled && SystemParameters.ClientAreaAnimation;

    /// <summary>A value gliding to its new level, e.g. a progress bar.</summary>
    public static Duration Value { get; } = new(TimeSpan.FromMilliseconds(250));

    /// <summary>Something fading in or out: hover states, toasts.</summary>
    public static Duration HoverOut { get; } = new(TimeSpan.FromMilliseconds(150));

    /// <summary>Turns every animation off for the rest of the process.</summary>
    public static void Disable()
    {
        if (_disabled)
            return;
        _disabled = true;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SystemParameters.ClientAreaAnimation) or null or "")
            Changed?.Invoke(null, EventArgs.Empty);
    }
}
