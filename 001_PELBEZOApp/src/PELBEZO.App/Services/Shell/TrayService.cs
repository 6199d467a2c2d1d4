using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Pelbezo.App.Localization;
using Pelbezo.App.ViewModels.Main;
using Pelbezo.Core.Util;
using WinFormsIcon = System.Windows.Forms.NotifyIcon;
using WinFormsMouse = System.Windows.Forms.MouseEventArgs;

namespace Pelbezo.App.Services.Shell;

/// <summary>
/// The notification-area icon: its two-state picture, its tooltip, and its click
/// handling. The menu itself is <see cref="TrayMenu"/> — built in code, not in XAML.
/// This service must only ever be called from the UI thread.
///
/// Left-click toggles the main window, a double-click shows it, and right-click
/// opens the menu.
/// </summary>
public sealed class TrayService : IDisposable
{
    public const int MaxTooltipLength = 127;

    private readonly MainViewModel _vm;
    private readonly Action _show;
    private readonly Action _toggle;
    private readonly WinFormsIcon _icon;
    private readonly TrayMenu _menu;
    private Icon? _idleIcon;
    private Icon? _activeIcon;
    private Window? _menuHost;
    private bool _active;
    private bool _disposed;
    private long _lastTooltipTicks;

    public TrayService(MainViewModel vm, Action showMainWindow, Action toggleMainWindow)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _show = showMainWindow;
        _toggle = toggleMainWindow;
        _menu = new TrayMenu(vm, showMainWindow);
        _menu.Menu.Closed += (_, _) => _menuHost?.Hide();
        _idleIcon = LoadIcon("tray.ico");
        _activeIcon = LoadIcon("tray-active.ico");

        _icon = new WinFormsIcon
        {
            Icon = _idleIcon,
            Text = TooltipText(vm),
            Visible = false,
        };
        _icon.MouseClick += OnMouseClick;
        _icon.MouseDoubleClick += OnMouseDoubleClick;

        _vm.PropertyChanged += OnVmPropertyChanged;
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public TrayMenu Menu => _menu;

    public bool IsVisible => _icon.Visible;

    /// <summary>Both pictures could be loaded from the package.</summary>
    internal bool HasIcons => _idleIcon is not null && _activeIcon is not null;

    internal bool ShowsActiveIcon => _icon.Icon is not null && ReferenceEquals(_icon.Icon, _activeIcon);

    /// <summary>What the icon says right now.</summary>
    internal string TooltipNow => _icon.Text;

    public void Show()
    {
        if (_disposed)
            return;

        UpdateState(force: true);
        _icon.Visible = true;
    }

    public static string TooltipText(MainViewModel vm)
    {
        var text = vm.ActiveCount > 0
            ? Loc.Format("S.Tray.TooltipActive", vm.ActiveCount, vm.TotalSpeed > 0 ? Format.Speed(vm.TotalSpeed) : Loc.Get("S.StatusBar.Idle"))
            : Loc.Get("S.Tray.TooltipIdle");

        return text.Length > MaxTooltipLength
            ? text[..(MaxTooltipLength - 1)] + "…"
            : text;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveCount))
            UpdateState(force: true);
        else if (e.PropertyName == nameof(MainViewModel.TotalSpeedText))
            UpdateState(force: false);
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => UpdateState(force: true);

    /// <summary>Unless forced, the tooltip is refreshed at most once a second, so the
    /// speed of a running transfer does not make the shell redraw it on every
    /// sample.</summary>
    private void UpdateState(bool force)
    {
        if (_disposed)
            return;

        var active = _vm.ActiveCount > 0;
        if (active != _active || force)
        {
            _active = active;
            // Keeps the current picture if the wanted one could not be loaded — see
            // HasIcons.
            var desired = active ? _activeIcon : _idleIcon;
            if (desired is not null && !ReferenceEquals(_icon.Icon, desired))
                _icon.Icon = desired;
        }

        var now = Environment.TickCount64;
        if (!force && now - _lastTooltipTicks < 1_000)
            return;

        _lastTooltipTicks = now;
        var tooltip = TooltipText(_vm);
        if (!string.Equals(_icon.Text, tooltip, StringComparison.Ordinal))
            _icon.Text = tooltip;
    }

    private void OnMouseClick(object? sender, WinFormsMouse e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
            _toggle();
        else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            OpenMenu();
    }

    private void OnMouseDoubleClick(object? sender, WinFormsMouse e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
            _show();
    }

    private void OpenMenu()
    {
        try
        {
            var host = EnsureMenuHost();
            host.Show();
            ShellNative.SetForegroundWindow(new WindowInteropHelper(host).Handle);

            var menu = _menu.Menu;

            // Closed explicitly first, so a menu still open from an earlier click
            // opens afresh at the pointer.
            menu.IsOpen = false;

            // Popups hang off this hidden window rather than the main one, so the
            // property engine's ancestor lookups never reach MainWindow and a menu
            // that has been opened before would keep the language it was opened in.
            LocalizationManager.ApplyToElement(menu);
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.PlacementTarget = null;
            menu.IsOpen = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // A transient host must not crash the app that the tray keeps alive.
            Log.Warn("The tray menu could not be opened", ex);
        }
    }

    private Window EnsureMenuHost()
    {
        if (_menuHost is not null)
            return _menuHost;

        var host = new Window
        {
            Width = 1,
            Height = 1,
            Left = -32_000,
            Top = -32_000,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = true,
            Opacity = 0,
            AllowsTransparency = true,
            Title = "PELBEZO tray",
        };
        host.SourceInitialized += (_, _) => ShellNative.MakeToolWindow(new WindowInteropHelper(host).Handle);
        _menuHost = host;
        return host;
    }

    private static Icon? LoadIcon(string name)
    {
        try
        {
            var info = Application.GetResourceStream(new Uri($"pack://application:,,,/PELBEZO;component/Assets/{name}", UriKind.Absolute));
            if (info is null)
                return null;

            using var stream = info.Stream;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;

            // The size loaded has to match the size the notification area asks for
            // at the system's scale.
            var side = (int)Math.Round(16 * ShellNative.GetDpiForSystem() / 96d);
            return new Icon(memory, new System.Drawing.Size(side, side));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or EntryPointNotFoundException)
        {
            // An icon without its picture is not fatal; the MainWindow stays usable.
            Log.Warn($"Tray icon {name} could not be loaded", ex);
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        LocalizationManager.LanguageChanged -= OnLanguageChanged;

        _menu.Menu.IsOpen = false;
        _icon.Visible = false;
        _icon.MouseClick -= OnMouseClick;
        _icon.MouseDoubleClick -= OnMouseDoubleClick;
        _icon.Dispose();

        _idleIcon?.Dispose();
        _activeIcon?.Dispose();
        _idleIcon = _activeIcon = null;

        _menuHost?.Close();
        _menuHost = null;
    }
}
