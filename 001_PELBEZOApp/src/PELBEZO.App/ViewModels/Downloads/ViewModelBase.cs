using System.ComponentModel;
using Pelbezo.App.Localization;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
/// Base for view-models: implements <see cref="INotifyPropertyChanged"/> and
/// watches for language changes — a view-model re-raises the "everything changed"
/// notification whenever the displayed language switches, so
/// bound texts update immediately.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
{
    private bool _disposed;

    protected ViewModelBase()
    {
        // The handler stays attached until Dispose.
        Localization.LocalizationManager.LanguageChanged += OnLanguageChangedHandler;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool IsDisposed => _disposed;

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void Raise(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>"Nothing specific" — everything the view-model raises, changed.
    /// Used when the language switches: every binding reads its own text again.</summary>
    protected void RaiseAll()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>A hook for when the language switches; by default it refreshes all
    /// property notifications.</summary>
    protected virtual void OnLanguageChanged() => RaiseAll();

    private void OnLanguageChangedHandler(object? sender, EventArgs e)
    {
        if (!_disposed) OnLanguageChanged();
    }

    /// <summary>Detaches the view-model from the language-change notification.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Localization.LocalizationManager.LanguageChanged -= OnLanguageChangedHandler;
        OnDisposed();
        GC.SuppressFinalize(this);
    }

    protected virtual void OnDisposed() { }
}
