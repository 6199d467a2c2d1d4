using System.Windows;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Shell;

/// <summary>
/// Shows and hides the floating drop target for the shell. Whether it is up and where the user dragged it are kept in
/// the window settings, so it comes back at the next start where it was left.
/// </summary>
public sealed class DropTargetController(MainViewModel vm, SettingsService settings, Action showMainWindow) : IDisposable
{
    /// <summary>Room kept between a drop target placed by the program and the screen's working edges.</summary>
    private const double Margin = 24;

    private DropTargetWindow? _window;

    public bool IsVisible => _window is not null;

    public void Toggle()
    {
        if (_window is null) Show(remember: true);
        else Hide(remember: true);
    }

    /// <summary>Brings the drop target back when it was up as the program last closed.</summary>
    public void RestoreFromSettings()
    {
        if (settings.Current.Window.DropTargetVisible && _window is null) Show(remember: false);
    }

    private void Show(bool remember)
    {
        var window = new DropTargetWindow { DataContext = vm, WindowStartupLocation = WindowStartupLocation.Manual, Topmost = true };
        window.ShowMainWindowRequested += (_, _) => showMainWindow();
        window.HideRequested += (_, _) => Hide(remember: true);
        window.Moved += (_, _) => SavePosition(window);
        window.Loaded += (_, _) => Place(window);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_window, window)) _window = null;
            vm.SetDropTargetVisible(_window is not null);
        };
        _window = window;
        window.Left = -10000;
        window.Top = -10000;
        window.Show();
        vm.SetDropTargetVisible(true);
        if (remember) Remember(visible: true);
    }

    private void Hide(bool remember)
    {
        var window = _window;
        _window = null;
        window?.Close();
        vm.SetDropTargetVisible(false);
        if (remember) Remember(visible: false);
    }

    /// <summary>The saved place when it is still on a screen, otherwise the work area's far bottom corner.</summary>
    private void Place(DropTargetWindow window)
    {
        var saved = settings.Current.Window;
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (double.IsFinite(saved.DropTargetLeft) && double.IsFinite(saved.DropTargetTop)
            && screen.Contains(new Point(saved.DropTargetLeft + window.ActualWidth / 2, saved.DropTargetTop + window.ActualHeight / 2)))
        {
            window.Left = saved.DropTargetLeft;
            window.Top = saved.DropTargetTop;
            return;
        }
        var work = SystemParameters.WorkArea;
        window.Left = work.Right - window.ActualWidth - Margin;
        window.Top = work.Bottom - window.ActualHeight - Margin;
    }

    private void SavePosition(DropTargetWindow window)
    {
        var saved = settings.Current.Window;
        saved.DropTargetLeft = Math.Round(window.Left);
        saved.DropTargetTop = Math.Round(window.Top);
        Save();
    }

    private void Remember(bool visible)
    {
        settings.Current.Window.DropTargetVisible = visible;
        Save();
    }

    private void Save()
    {
        try { settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Saving the drop target's settings failed", ex);
        }
    }

    /// <summary>Closes the drop target at exit; the setting keeps saying it was up.</summary>
    public void Dispose() => Hide(remember: false);
}
