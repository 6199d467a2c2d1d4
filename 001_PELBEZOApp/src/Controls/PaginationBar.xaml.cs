/*
 * Defines the visual states a progress display can take, from queued through downloading, paused
 * or error to completed.
 */
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace Pelbezo.App.Controls;

/// <summary>The look a progress display takes.</summary>
public enum ProgressVisualState
{
    None,
    Queued,
    Connecting,
    Downloading,
    Paused,
    Error,
    Processing,
    Completed,
    Hidden,
}
