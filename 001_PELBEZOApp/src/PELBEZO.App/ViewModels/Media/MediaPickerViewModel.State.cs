/*
 * Holds the picker's error and busy state and tells bound views when it changes. Changing Error
 * also raises HasError and HasInlineError and asks WPF to re-check which commands can run.
 * ShowError stores the factory along with the error it builds.
 */
using System.Windows.Input;

namespace Pelbezo.App.ViewModels.Media;

public sealed partial class MediaPickerViewModel
{
    // ------------------------------------------------------------------ errors

    public PickerError? Error
    {
        get => _error;
        private set
        {
            // When Set reports no change, the dependent notifications and command re-check are
            // skipped.
            if (!Set(ref _error, value)) return;
            Raise(nameof(HasError));
            Raise(nameof(HasInlineError));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void ShowError(Func<PickerError> factory, bool errorState = true)
    {
        // The factory is stored before Error is assigned, so it is already in place when Error's
        // change notifications fire.
        _errorFactory = factory;
        Error = factory();
        if (errorState) State = PickerState.Error;
    }

    private void ClearError()
    {
        _errorFactory = null;
        Error = null;
    }

    public bool HasError => _error is not null;
    /// <summary>
    /// This is true only while State is Ready; ShowError with errorState left true moves State to
    /// Error, so that error is not inline.
    /// </summary>
    public bool HasInlineError => _error is not null && State == PickerState.Ready;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _busyText = "";
    public string BusyText { get => _busyText; private set => Set(ref _busyText, value); }

    /// <summary>
    /// A null stream list gives false, as does an empty one.
    /// </summary>
    public bool HasStreams => _request.Streams is { Count: > 0 };

    // ------------------------------------------------------------------ events

    public event EventHandler? CloseRequested;
}
