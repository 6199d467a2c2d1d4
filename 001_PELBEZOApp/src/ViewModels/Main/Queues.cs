/*
 * Defines the queue row view model and two ICommand wrappers. The row view model derives a display
 * name from a queue definition and reports changes to its name and running state through
 * Observable. RelayCommand runs a delegate synchronously. AsyncRelayCommand awaits a delegate and
 * sends any exception except OutOfMemoryException to an error callback. Unless concurrent runs are
 * allowed, it reports itself unavailable while a run is in progress. Both commands rely on
 * CommandManager's requery event to re-evaluate CanExecute.
 */
using System.Windows.Input;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Shell;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Models;

namespace Pelbezo.App.ViewModels.Main;

public sealed class QueueItemViewModel : Observable, IQueueItem
{
    private string _customName;
    private bool _builtIn;
    private bool _running;
    private string _name;

    public QueueItemViewModel(QueueDefinition definition, bool running)
    {
        Id = definition.Id;
        IconKind = IconFor(definition.Id);
        _customName = definition.Name;
        _builtIn = definition.BuiltIn;
        _running = running;
        // Computed last because ComposeName reads Id, _customName and _builtIn.
        _name = ComposeName();
    }

    public string Id { get; }

    public Pelbezo.App.Controls.CategoryIconKind IconKind { get; }

    public string Name => _name;

    public bool IsRunning => _running;

    public static Pelbezo.App.Controls.CategoryIconKind IconFor(string id) => id switch
    {
        "main" => Pelbezo.App.Controls.CategoryIconKind.MainQueue,
        "sync" => Pelbezo.App.Controls.CategoryIconKind.SyncQueue,
        _ => Pelbezo.App.Controls.CategoryIconKind.CustomQueue
    };

    /// <summary>
    /// Built-in main and sync queues, and ones with a blank name, show the localized default. Any
    /// other queue shows its trimmed name, or the localized new-queue text if the name is blank.
    /// For example, Id "q7" with Name "  Videos " gives "Videos".
    /// </summary>
    public static string DisplayName(QueueDefinition q) => q.Id switch
    {
        "main" when q.BuiltIn || string.IsNullOrWhiteSpace(q.Name) => Loc.Get("S.Queue.Main"),
        "sync" when q.BuiltIn || string.IsNullOrWhiteSpace(q.Name) => Loc.Get("S.Queue.Sync"),
        _ => string.IsNullOrWhiteSpace(q.Name) ? Loc.Get("S.Queue.New") : q.Name.Trim()
    };

    internal bool Update(QueueDefinition definition, bool running)
    {
        _customName = definition.Name;
        _builtIn = definition.BuiltIn;
        var changed = SetText(ref _name, ComposeName(), nameof(Name));
        // Set is evaluated before the OR, so IsRunning updates even when the name already changed.
        // The result is true if either property changed.
        return Set(ref _running, running, nameof(IsRunning)) || changed;
    }

    internal void SetRunning(bool running) => Set(ref _running, running, nameof(IsRunning));

    /// <summary>
    /// Re-reads the localized defaults from Loc and raises Name only if the text differs.
    /// </summary>
    internal void RefreshTexts() => SetText(ref _name, ComposeName(), nameof(Name));

    private string ComposeName() => DisplayName(new QueueDefinition { Id = Id, Name = _customName, BuiltIn = _builtIn });
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    /// <summary>
    /// Handlers are attached to CommandManager.RequerySuggested, so CanExecute is re-queried on
    /// WPF's global requery rather than per command.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    /// <summary>
    /// CanExecute is checked again so that a direct call cannot skip the guard.
    /// </summary>
    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute(parameter);
        }
    }
}

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private readonly Action<Exception> _onError;
    private readonly bool _allowConcurrent;
    /// <summary>
    /// Count of runs in progress, maintained by ExecuteAsync.
    /// </summary>
    private int _running;

    public AsyncRelayCommand(Func<object?, Task> execute, Action<Exception> onError, Func<object?, bool>? canExecute = null, bool allowConcurrent = false)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _onError = onError ?? throw new ArgumentNullException(nameof(onError));
        _canExecute = canExecute;
        _allowConcurrent = allowConcurrent;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool IsRunning => _running > 0;

    public bool AllowsConcurrentRuns => _allowConcurrent;

    public bool CanExecute(object? parameter)
    {
        return (_allowConcurrent || _running == 0) && (_canExecute?.Invoke(parameter) ?? true);
    }

    /// <summary>
    /// This is async void because ICommand.Execute returns void. ExecuteAsync passes exceptions
    /// other than OutOfMemoryException to the error callback.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        await ExecuteAsync(parameter);
    }

    /// <summary>
    /// Does not check CanExecute itself, so callers that await it directly skip the concurrency
    /// guard.
    /// </summary>
    public async Task ExecuteAsync(object? parameter)
    {
        _running++;
        // Requery happens only on the 0→1 and 1→0 transitions, so overlapping runs trigger one
        // refresh each way.
        if (_running == 1)
        {
            CommandManager.InvalidateRequerySuggested();
        }
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _onError(ex);
        }
        finally
        {
            _running--;
            if (_running == 0)
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
