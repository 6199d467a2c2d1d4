using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Pelbezo.Core.Models;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// Watches the clipboard while "Monitor clipboard" is on: Windows tells a hidden message window
/// of each change (WM_CLIPBOARDUPDATE), the copied text goes through ClipboardUrlPolicy, and a
/// link it accepts is offered once; when the operator says yes it is added like any other link.
/// Follows the setting as it changes. Created and used on the UI thread.
/// </summary>
internal sealed class ClipboardMonitor : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private readonly SettingsService _settings;
    private readonly ClipboardUrlPolicy _policy;
    private readonly IAppUi _ui;
    private readonly Func<NewDownloadRequest, Task> _add;
    private readonly Dispatcher _dispatcher;
    private HwndSource? _window;
    private string? _lastText;
    private bool _asking;
    private bool _disposed;

    public ClipboardMonitor(SettingsService settings, ClipboardUrlPolicy policy, IAppUi ui, Func<NewDownloadRequest, Task> add)
    {
        _settings = settings;
        _policy = policy;
        _ui = ui;
        _add = add;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _settings.Changed += OnSettingsChanged;
    }

    /// <summary>Starts or stops listening as the setting says.</summary>
    public void Apply()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(Apply);
            return;
        }
        var on = !_disposed && _settings.Current.General.MonitorClipboard;
        if (on == (_window is not null))
            return;
        if (on) Start();
        else Stop();
    }

    private void OnSettingsChanged(AppSettings settings) => Apply();

    private void Start()
    {
        // A message-only window: it never shows and exists to receive the clipboard notices.
        var window = new HwndSource(new HwndSourceParameters("PELBEZO clipboard") { ParentWindow = new IntPtr(-3) });
        window.AddHook(WndProc);
        if (!AddClipboardFormatListener(window.Handle))
        {
            Log.Warn($"Clipboard monitoring could not start (error {Marshal.GetLastWin32Error()})");
            window.Dispose();
            return;
        }
        _window = window;
        // What is on the clipboard already was copied before; only new copies are offered.
        _lastText = ReadText();
        Log.Info("Clipboard monitoring on");
    }

    private void Stop()
    {
        if (_window is not { } window)
            return;
        RemoveClipboardFormatListener(window.Handle);
        window.RemoveHook(WndProc);
        window.Dispose();
        _window = null;
        Log.Info("Clipboard monitoring off");
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            handled = true;
            // Read after the copying program has let go of the clipboard.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = OnClipboardChangedAsync());
        }
        return IntPtr.Zero;
    }

    private async Task OnClipboardChangedAsync()
    {
        if (_asking || _window is null)
            return;
        var text = ReadText();
        if (text is null || text == _lastText)
            return;
        _lastText = text;
        if (_policy.Pick(text, _settings.Current.Capture) is not { } url)
            return;
        _asking = true;
        try
        {
            if (!_ui.AskClipboardUrl(url))
                return;
            Log.Info("A copied link is added from the clipboard");
            await _add(new NewDownloadRequest { Url = url, Source = "clipboard" });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("Adding a copied link failed", ex);
        }
        finally
        {
            _asking = false;
        }
    }

    private static string? ReadText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (ExternalException ex)
        {
            Log.Debug($"The clipboard is busy: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _settings.Changed -= OnSettingsChanged;
        if (_dispatcher.CheckAccess()) Stop();
        else _dispatcher.BeginInvoke(Stop);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
