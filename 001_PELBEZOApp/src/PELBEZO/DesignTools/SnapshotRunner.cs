/*
 * Renders registered design entries off-screen into PNG files and writes a text report of the
 * results. RunAsync sets up theme and localization, discovers and filters entries, then loops
 * theme, language, entry and scale, calling RenderAsync for each. RenderAsync parks a window far
 * off-screen and forces its DPI by sending WM_DPICHANGED. It waits for dispatcher idle between
 * steps, renders into a RenderTargetBitmap and saves a PNG. A window hook lifts the size limit so
 * tall entries fit.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelbezo.App.Controls;
using Pelbezo.App.Localization;
using Pelbezo.App.Themes;
using Pelbezo.App.Themes.Interop;

namespace Pelbezo.App.DesignTools;

/// <summary>Off-screen renderer that writes design snapshots as PNG files through RenderTargetBitmap.</summary>
public static class SnapshotRunner
{
    /// <summary>Renders every matching entry × scale × theme × language, writes PNGs plus snapshots.txt,
    /// and returns the process exit code (0 ok, 1 failures, 2 no match).</summary>
    public static async Task<int> RunAsync(Application app, SnapshotOptions options, CancellationToken ct = default)
    {
        Directory.CreateDirectory(options.OutputDirectory);
        var report = new StringBuilder();
        // The first theme and first language must exist; an empty list throws here. Any theme
        // other than dark is treated as light.
        ThemeManager.Initialize(options.Themes[0] == "dark" ? ThemePreference.Dark : ThemePreference.Light, false);
        LocalizationManager.Initialize(options.Languages[0]);
        SnapshotRegistry.DiscoverProviders(typeof(SnapshotRunner).Assembly);
        var entries = SnapshotRegistry.Filter(options.Only);
        if (entries.Count == 0)
        {
            report.AppendLine("ERROR no snapshot matches " + (options.Only ?? "(all)"));
            // The report is still written, so the ERROR line explains exit code 2.
            await WriteReportAsync(options, report, ct);
            return 2;
        }

        var failures = 0;
        foreach (var theme in options.Themes)
        {
            ThemeManager.SetMode(theme == "dark" ? ThemePreference.Dark : ThemePreference.Light);
            foreach (var language in options.Languages)
            {
                LocalizationManager.SetLanguage(language);
                foreach (var entry in entries)
                {
                    foreach (var scale in options.Scales)
                    {
                        // The exception filter lets cancellation escape every loop, so a cancelled
                        // run ends without writing the report.
                        ct.ThrowIfCancellationRequested();
                        var path = Path.Combine(options.OutputDirectory,
                            SnapshotOptions.FileName(entry.Name, theme, language, scale));
                        try
                        {
                            var achieved = await RenderAsync(app, entry, scale, path);
                            // If 1.5 was requested but 1.0 was achieved, the line reads the path
                            // followed by (layout DPI 1x).
                            report.AppendLine(Math.Abs(achieved - scale) < 0.01
                                ? path
                                : $"{path}  (layout DPI {achieved:0.##}x)");
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            failures++;
                            report.AppendLine($"ERROR {entry.Name} {theme} {language} {scale}: {ex}");
                        }
                    }
                }
            }
        }

        await WriteReportAsync(options, report, ct);
        return failures == 0 ? 0 : 1;
    }

    /// <summary>Hosts one entry off-screen at the requested width/height/scale and writes a PNG.</summary>
    /// <returns>The layout DPI scale achieved, which differs from the requested scale when the window
    /// does not accept the DPI change.</returns>
    public static async Task<double> RenderAsync(Application app, SnapshotEntry entry, double scale, string path)
    {
        var content = entry.Factory();
        // Factory content that is already a Window is used as it is; anything else is wrapped in a
        // bare host.
        var host = content as Window ?? CreateHost(content);
        host.WindowStartupLocation = WindowStartupLocation.Manual;
        host.Left = -32000; host.Top = -32000; // parked off-screen
        host.ShowActivated = false; host.ShowInTaskbar = false;
        // Off-screen must never read as an inactive (dim) caption in the screenshots.
        if (host is PelbezoWindow pelbezo) pelbezo.AlwaysLooksActive = true;
        host.SizeToContent = SizeToContent.Manual;
        host.Width = entry.Width;
        host.Height = entry.Height;
        // The hook is added once the HWND exists, so it is in place before the window negotiates
        // its size.
        host.SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(host).Handle)?
            .AddHook(AllowHugeWindow); // lets the window grow beyond the screen size
        try
        {
            host.Show();
            // The HWND and first layout must exist before ApplyDpi can read the current DPI and
            // send its message.
            await Idle(app.Dispatcher);
            ApplyDpi(host, scale, entry.Width, entry.Height);
            await Idle(app.Dispatcher); // let the DPI change (if accepted) realize before measuring
            var height = entry.Height;
            if (entry.FitHeight)
            {
                host.MinHeight = entry.Height;
                host.SizeToContent = SizeToContent.Height; // fit measured client size, keep fixed width
                await Idle(app.Dispatcher);
                // With entry height 600 and content measuring 812.3, the captured height is 813.
                // Content shorter than 600 keeps 600.
                height = Math.Max(entry.Height, Math.Ceiling(host.ActualHeight));
            }
            host.UpdateLayout();
            await Idle(app.Dispatcher);

            var achieved = VisualTreeHelper.GetDpi(host).DpiScaleX;
            // Pixel size is DIPs times the requested scale: 1200 wide at 1.5 gives 1800 px. The
            // bitmap DPI of 96 × 1.5 = 144 draws the visual at that scale.
            var pixelWidth = (int)Math.Round(entry.Width * scale);
            var pixelHeight = (int)Math.Round(height * scale);
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * scale, 96 * scale,
                PixelFormats.Pbgra32);
            bitmap.Render(host);
            bitmap.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Encode into memory, then copy to the file asynchronously.
            await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024,
                useAsync: true);
            using var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;
            await ms.CopyToAsync(fs);
            return achieved;
        }
        finally
        {
            // Closing in finally and waiting for idle runs even when rendering throws, so windows
            // do not pile up across iterations.
            host.Close();
            await Idle(app.Dispatcher);
        }
    }

    /// <summary>Bare window around content that is not itself a window.</summary>
    private static Window CreateHost(FrameworkElement content)
    {
        var host = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, UseLayoutRounding = true,
            SnapsToDevicePixels = true, Content = content,
        };
        // Resource references let the host pick up the theme currently set by ThemeManager.
        host.SetResourceReference(Control.BackgroundProperty, "Bg.Window");
        host.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        host.SetResourceReference(Control.FontFamilyProperty, "Font.UI");
        host.SetResourceReference(Control.FontSizeProperty, "FontSize.Body");
        LocalizationManager.ApplyToWindow(host);
        return host;
    }

    internal static void ApplyDpi(Window host, double scale, double width, double height)
    {
        var current = VisualTreeHelper.GetDpi(host).DpiScaleX;
        // Skips the message when the window is already at the requested scale.
        if (Math.Abs(current - scale) < 0.001) return;
        var hwnd = new WindowInteropHelper(host).Handle;
        var dpi = (int)Math.Round(96 * scale);
        var lParam = new NativeMethods.RECT
        {
            Left = -32000, Top = -32000,
            Right = -32000 + (int)Math.Round(width * scale),
            Bottom = -32000 + (int)Math.Round(height * scale),
        };
        // wParam packs the X DPI in the low word and the Y DPI in the high word: 144 | 144 << 16
        // at scale 1.5. lParam is the suggested window rect at the parked position, sized in
        // device pixels.
        NativeMethods.SendMessage(hwnd, NativeMethods.WM_DPICHANGED, (IntPtr)(dpi | (dpi << 16)), ref lParam);
        // Width and Height are set again in DIPs after the message is handled.
        host.Width = width;
        host.Height = height;
    }

    private const int WM_GETMINMAXINFO = 0x0024;

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        /// <summary>
        /// Mirrors the Win32 MINMAXINFO layout: five points (reserved, maximized size, maximized
        /// position, minimum track, maximum track) flattened into ten ints.
        /// </summary>
        public int ReservedX, ReservedY, MaxSizeX, MaxSizeY, MaxPositionX, MaxPositionY;
        public int MinTrackX, MinTrackY, MaxTrackX, MaxTrackY;
    }

    private static IntPtr AllowHugeWindow(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // Raising the maximum track and maximized sizes to 32000 lets the window grow past the
        // screen. handled is set to true so the default handling does not override these values.
        info.MaxTrackX = info.MaxTrackY = 32000;
        info.MaxSizeX = info.MaxSizeY = 32000;
        Marshal.StructureToPtr(info, lParam, false);
        handled = true;
        return IntPtr.Zero;
    }

    private static async Task Idle(System.Windows.Threading.Dispatcher dispatcher)
    {
        // Two passes at idle priorities so pending layout and render work has run.
        await dispatcher.InvokeAsync(static () => { },
            System.Windows.Threading.DispatcherPriority.ContextIdle);
        await dispatcher.InvokeAsync(static () => { },
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static async Task WriteReportAsync(SnapshotOptions options, StringBuilder report,
        CancellationToken ct)
    {
        // Overwrites snapshots.txt in the output directory with UTF-8 text.
        await File.WriteAllTextAsync(
            Path.Combine(options.OutputDirectory, "snapshots.txt"), report.ToString(), Encoding.UTF8, ct);
    }
}
