using System;
using System.Threading;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>Where binding updates for one settings window must be applied.</summary>
/// <remarks>
/// Captures the synchronization context of the thread that creates it; <see cref="Run"/>
/// runs an action directly on that thread and posts it there from any other.
/// </remarks>
internal sealed class UiContext
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public bool IsCurrent => _context == null || Environment.CurrentManagedThreadId == _threadId;

    public void Run(System.Action action)
    {
        if (IsCurrent)
            action();
        else
            _context!.Post(static state => ((System.Action)state!)(), action);
    }
}
