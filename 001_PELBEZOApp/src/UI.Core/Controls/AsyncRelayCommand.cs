/*
 * Runs an asynchronous action as a WPF command that turns itself off while a run is in flight.
 * ExecuteAsync sets the running flag and raises CanExecuteChanged before awaiting the action. It
 * then clears the flag and raises the event again in finally, so bound controls disable and
 * re-enable around each run. Cancellation is ignored and other failures are logged.
 */
using System.Windows;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

public sealed class AsyncRelayCommand : ICommand
{
    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged;

    public bool IsRunning => _running;

    /// <summary>
    /// While a run is in progress this returns false whatever the supplied predicate says, so a
    /// second click during a run does nothing.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter = null)
    {
        if (!CanExecute(parameter)) return;
        _running = true;
        RaiseCanExecuteChanged();
        try { await _execute(parameter); }
        // A wait for the browser ended because the user closed the dialog or
        // stopped the wait, not because anything went wrong.
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("A download dialog action failed", ex); }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _running;
}
