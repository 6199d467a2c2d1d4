using System.Windows.Input;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// Plain change notification for the media picker and the component views (Set, Raise, RaiseAll),
/// the same as the settings views have. Each media view owns its own Dispose and language
/// handling, so the base carries nothing else.
/// </summary>
public abstract class ViewModelBase : Settings.ViewModelBase { }

/// <summary>
/// Synchronous command. The media views call CommandManager.InvalidateRequerySuggested
/// when their state moves, so CanExecute is asked again through RequerySuggested.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(parameter);
    }
}

/// <summary>
/// Asynchronous command, refused while its previous run is still going so a second click cannot
/// start a second fetch or batch; <see cref="ExecuteAsync"/> lets a caller await the run. The run
/// itself is the download dialogs' command; here its state changes go out through
/// RequerySuggested, which is what the media views listen to.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Downloads.AsyncRelayCommand _run;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _run = new Downloads.AsyncRelayCommand(execute, canExecute);
        _run.CanExecuteChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool IsRunning => _run.IsRunning;

    public bool CanExecute(object? parameter) => _run.CanExecute(parameter);

    public void Execute(object? parameter) => _run.Execute(parameter);

    public Task ExecuteAsync(object? parameter = null) => _run.ExecuteAsync(parameter);
}
