using System.Windows.Input;

namespace Pelbezo.App.Services.Integration.Ui
{
  /// <summary>
  /// A command that runs a delegate, optionally guarded by a condition.
  /// </summary>
  internal sealed class RelayCommand : ICommand
  {
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
      this.execute = execute;
      this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    { if (CanExecute(parameter)) execute(); }

    /// <summary>
    /// Tell controls to read <c>CanExecute</c> again.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
  }
}
