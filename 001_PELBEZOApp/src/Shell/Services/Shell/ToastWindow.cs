using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Pelbezo.App.Controls;

namespace Pelbezo.App.Services.Shell;

/// <summary>One toast, hosting <see cref="Views.Shell.ToastView"/> over the desktop. A separate
/// window rather than an overlay inside the main one, so it can appear while the main window is hidden
/// or behind another application. Mouse clicks do not activate it.</summary>
public sealed class ToastWindow : Window
{
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;

    private readonly DispatcherTimer _timer;
    private bool _dismissed;

    public ToastWindow(ToastModel model)
    {
        Model = model;
        SetResourceReference(StyleProperty, "Toast.Window");
        Content = new Views.Shell.ToastView { DataContext = model };
        Localization.LocalizationManager.ApplyToWindow(this);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = model.Title;

        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = ToastManager.DisplayTime };
        _timer.Tick += (_, _) => Dismiss(animate: true);
        // The countdown pauses while the mouse is over the toast.
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => { if (!_dismissed) Restart(); };
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            ShellNative.MakeNonActivatingToolWindow(hwnd);
            HwndSource.FromHwnd(hwnd)?.AddHook(NoActivateHook);
        };
    }

    public ToastModel Model { get; }

    /// <summary>True for a toast that does not count down on showing but waits for the user.</summary>
    public bool WaitsForUser { get; init; }

    /// <summary>True until the toast has been dismissed.</summary>
    public bool IsOpen => !_dismissed;

    /// <summary>Whether the countdown is currently running.</summary>
    public bool IsCountingDown => _timer.IsEnabled;

    public event EventHandler? Dismissed;

    internal void ShowOffscreen()
    {
        // Shown off-screen first so the manager can position it once its size is known.
        Left = Top = -32000;
        Opacity = Controls.Motion.AnimationsEnabled ? 0 : 1;
        Show();
        // The position needs the actual size.
        UpdateLayout();
        if (!WaitsForUser) Restart();
    }

    internal void FadeIn()
    {
        if (!Controls.Motion.AnimationsEnabled) { Opacity = 1; return; }
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Motion.HoverOut)
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void Restart() { _timer.Stop(); _timer.Start(); }

    public void Dismiss(bool animate)
    {
        if (_dismissed) return;
        _dismissed = true;
        _timer.Stop();
        Dismissed?.Invoke(this, EventArgs.Empty);

        if (!animate || !Controls.Motion.AnimationsEnabled || !IsVisible) { Close(); return; }
        var fadeOut = new DoubleAnimation(Opacity, 0, Motion.HoverOut)
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
    }

    private static IntPtr NoActivateHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmMouseActivate) return IntPtr.Zero;
        handled = true;
        return new IntPtr(MaNoActivate);
    }
}
