/*
 * Switches the whole process to software-only rendering and starts a background STA thread that
 * creates a WPF element and then waits. Once the first frame is reported, default rendering is
 * restored for the process and for every open window, and the waiting thread is released. Start
 * and FirstFrameShown each act at most once, guarded by interlocked flags. If no frame is
 * reported, the thread stops waiting after one minute and shuts down its dispatcher either way.
 */
namespace Pelbezo.App.Services.Integration;

internal static class RenderWarmup
{
    /// <summary>
    /// These are 0/1 flags set with Interlocked.Exchange, so repeated or concurrent calls act only
    /// once.
    /// </summary>
    private static int _started, _switched;
    private static readonly ManualResetEventSlim Done = new();

    public static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        var thread = new Thread(Run) { IsBackground = true, Name = "PELBEZO render warm-up" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void FirstFrameShown()
    {
        // Done is set before the guards, so the background thread is released even when Start was
        // never called or the switch already happened.
        Done.Set();
        if (Volatile.Read(ref _started) == 0 || Interlocked.Exchange(ref _switched, 1) == 1) return;

        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
        foreach (System.Windows.Window window in System.Windows.Application.Current?.Windows
                                                 ?? new System.Windows.WindowCollection())
        {
            if (System.Windows.PresentationSource.FromVisual(window) is not System.Windows.Interop.HwndSource hwnd)
                continue;
            var target = hwnd.CompositionTarget;
            if (target == null) continue;
            try
            {
                // Toggling to software and then back to Default makes an already created window
                // pick up the restored process mode. A window that refuses is logged and stays in
                // software rendering.
                target.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                target.RenderMode = System.Windows.Interop.RenderMode.Default;
            }
            catch (InvalidOperationException ex)
            {
                Pelbezo.Core.Util.Log.Debug("A window kept software rendering: " + ex.Message);
            }
        }
    }

    private static void Run()
    {
        try
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // The element belongs to this thread's dispatcher and is never shown.
            var probe = new System.Windows.Controls.Border();
            probe.Visibility = System.Windows.Visibility.Collapsed;

            // The thread waits for FirstFrameShown for at most one minute, then shuts its
            // dispatcher down in both cases.
            Done.Wait(TimeSpan.FromMinutes(1));
            dispatcher.InvokeShutdown();
        }
        catch (Exception ex)
        {
            Pelbezo.Core.Util.Log.Debug("Render warm-up failed: " + ex.Message);
        }
    }
}
