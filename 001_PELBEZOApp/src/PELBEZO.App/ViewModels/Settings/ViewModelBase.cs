using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// Minimal INPC base for the settings view. Nothing here logs and nothing swallows
/// exceptions: binding errors surface in the window instead of vanishing.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets the field and raises only on a real change; returns whether it did.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void Raise(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Refresh every dependent property (used after a language switch).</summary>
    protected void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>Synchronous command with a manual CanExecute refresh.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly System.Action<object?> _execute;
    private readonly System.Func<object?, bool>? _canExecute;
    private System.EventHandler? _changed;

    public RelayCommand(System.Action<object?> execute, System.Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(System.Action execute, System.Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public event System.EventHandler? CanExecuteChanged
    {
        add { _changed += value; CommandManager.RequerySuggested += value; }
        remove { _changed -= value; CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(parameter);
    }

    public void RaiseCanExecuteChanged() => _changed?.Invoke(this, System.EventArgs.Empty);
}

/// <summary>
/// Async command. Disables itself while running (reentrancy guard) and logs any escaped
/// exception instead of leaving the window hung open.
/// </summary>
public sealed class AsyncCommand : ICommand, INotifyPropertyChanged
{
    private readonly System.Func<object?, System.Threading.Tasks.Task> _execute;
    private readonly System.Func<object?, bool>? _canExecute;
    private readonly System.Action<System.Exception>? _onError;
    private System.EventHandler? _changed;
    private bool _isRunning;

    public AsyncCommand(System.Func<object?, System.Threading.Tasks.Task> execute,
        System.Func<object?, bool>? canExecute = null, System.Action<System.Exception>? onError = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    public AsyncCommand(System.Func<System.Threading.Tasks.Task> execute,
        System.Func<bool>? canExecute = null, System.Action<System.Exception>? onError = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute(), onError)
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event System.EventHandler? CanExecuteChanged
    {
        add { _changed += value; CommandManager.RequerySuggested += value; }
        remove { _changed -= value; CommandManager.RequerySuggested -= value; }
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (_isRunning == value) return;
            _isRunning = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>Completion of the current run; completed immediately when idle, so awaiting it is always safe.</summary>
    public System.Threading.Tasks.Task Completion { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    public void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        Completion = RunAsync(parameter);
    }

    /// <summary>Starts a run if none is in progress and returns the completion of the current run.</summary>
    public System.Threading.Tasks.Task ExecuteAsync(object? parameter = null)
    {
        Execute(parameter);
        return Completion;
    }

    private async System.Threading.Tasks.Task RunAsync(object? parameter)
    {
        IsRunning = true;
        try
        {
            await _execute(parameter);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is the operation's own success path, never treated as a failure.
        }
        catch (System.Exception exception)
        {
            if (_onError is not null) _onError(exception);
            else Pelbezo.Core.Util.Log.Error("Settings command failed", exception);
        }
        finally
        {
            IsRunning = false;
        }
    }

    public void RaiseCanExecuteChanged() => _changed?.Invoke(this, System.EventArgs.Empty);
}
