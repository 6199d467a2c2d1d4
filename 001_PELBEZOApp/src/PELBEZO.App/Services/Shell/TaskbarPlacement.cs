using System.Windows;

namespace Pelbezo.App.Services.Shell;

/// <summary>Where the taskbar sits, as toasts need it.</summary>
/// <param name="Edge">The screen edge the taskbar is docked to.</param>
/// <param name="WorkArea">The work area of the taskbar's screen, in device-independent units.</param>
/// <param name="IsRightToLeft">True when the taskbar is laid out right to left (its tray at the left).</param>
public readonly record struct TaskbarPlacement(TaskbarEdge Edge, Rect WorkArea, bool IsRightToLeft);
