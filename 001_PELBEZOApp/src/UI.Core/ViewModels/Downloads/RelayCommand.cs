/*
 * Wraps a synchronous action and an optional predicate as a WPF command. Execute checks CanExecute
 * first, so a disabled command called directly does nothing, and with no predicate the command is
 * always enabled.
 */
using System.Windows;
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.Core.Util;

namespace Pelbezo.App.ViewModels.Downloads;

public sealed class RelayCommand : ICommand
{
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(parameter);
    }

    /// <summary>
    /// The class raises CanExecuteChanged only here, so owners must call it when the predicate's
    /// inputs change, as RefreshAddressViewModel does when IsWaiting flips.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;
}
