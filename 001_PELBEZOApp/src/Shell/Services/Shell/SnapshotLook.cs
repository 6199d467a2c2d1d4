using System.Reflection;
using System.Windows;

namespace Pelbezo.App.Services.Shell;

/// <summary>Keeps a window looking active, for example while it is captured for a screenshot.</summary>
internal static class SnapshotLook
{
    /// <summary>WPF's non-public key for <see cref="Window.IsActive"/>; null if it cannot be found.</summary>
    private static readonly DependencyPropertyKey? IsActiveKey =
        typeof(Window).GetField("IsActivePropertyKey", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
        as DependencyPropertyKey;

    /// <summary>Sets IsActive now, when the window's source is initialized, when it is loaded, and again
    /// after every deactivation.</summary>
    public static T KeepActive<T>(T window) where T : Window
    {
        if (IsActiveKey is null) return window;
        window.SourceInitialized += (_, _) => Activate(window);
        window.Loaded += (_, _) => Activate(window);
        window.Deactivated += (_, _) => window.Dispatcher.BeginInvoke(() => Activate(window));
        Activate(window);
        return window;
    }

    private static void Activate<T>(T window) where T : Window
        => window.SetValue(IsActiveKey!, true);
}
