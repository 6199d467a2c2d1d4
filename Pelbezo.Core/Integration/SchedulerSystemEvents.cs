using System.Runtime.Versioning;
using Microsoft.Win32;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Integration;

/// <summary>
/// Has the queue schedules looked at again when Windows wakes from sleep or its clock is changed, so a start
/// time that passed meanwhile is not left for the next timer tick. Windows raises these events through a
/// hidden window, which is why the app creates this on a worker thread. Elsewhere it hooks nothing.
/// </summary>
public sealed class SchedulerSystemEvents : IDisposable
{
    private readonly IQueueManager _queues;
    private bool _hooked;

    public SchedulerSystemEvents(IQueueManager queues)
    {
        _queues = queues;
        if (!OperatingSystem.IsWindows()) return;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.TimeChanged += OnTimeChanged;
        _hooked = true;
    }

    [SupportedOSPlatform("windows")]
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) Check("resume");
    }

    private void OnTimeChanged(object? sender, EventArgs e) => Check("clock change");

    private void Check(string why)
    {
        try { _queues.CheckSchedulesNow(); }
        catch (Exception ex) { Log.Warn("Checking the queue schedules after a " + why + " failed", ex); }
    }

    public void Dispose()
    {
        if (!_hooked || !OperatingSystem.IsWindows()) return;
        _hooked = false;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.TimeChanged -= OnTimeChanged;
    }
}
