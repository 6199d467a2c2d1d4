/*
 * Base for view models that raise property-change notifications. Set and SetText store a value
 * only when it differs from the current one, then Raise sends one notification that reuses a
 * cached event-args instance for that property name.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelbezo.App.ViewModels.Main;

public abstract class Observable : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by all instances and threads, so each property name allocates its event args only
    /// once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PropertyChangedEventArgs> Args = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private static readonly PropertyChangedEventArgs AllArgs = new(string.Empty);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool HasListeners => PropertyChanged is not null;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name);
        return true;
    }

    protected bool SetText(ref string field, string value, [CallerMemberName] string? name = null)
    {
        if (string.Equals(field, value, StringComparison.Ordinal))
        {
            return false;
        }

        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
    {
        var handler = PropertyChanged;
        // A null name cannot be used as a cache key, so nothing is raised.
        if (handler is null || name is null)
        {
            return;
        }

        handler(this, Args.GetOrAdd(name, static n => new PropertyChangedEventArgs(n)));
    }

    protected void RaiseAll()
    {
        PropertyChanged?.Invoke(this, AllArgs);
    }
}
