using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// Asks for a download's new address.
/// </summary>
public partial class RefreshAddressWindow
{
    private readonly RefreshAddressViewModel _vm;

    public RefreshAddressWindow(RefreshAddressViewModel vm, IDownloadsServices services)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        vm.PropertyChanged += OnViewModelChanged;
        // The address starts selected whole with its beginning in view, so pasting replaces it.
        Loaded += (_, _) => DialogFocus.Set(this, NewUrlBox, () => DialogFocus.SelectAllShowingStart(NewUrlBox));
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnViewModelChanged;
            vm.Dispose();
        };
    }

    /// <summary>
    /// Keeps the keyboard focus on the matching button when the wait and stop-waiting buttons swap.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RefreshAddressViewModel.IsWaiting)) return;
        var lost = _vm.IsWaiting ? WaitButton : StopWaitingButton;
        var gained = _vm.IsWaiting ? StopWaitingButton : WaitButton;
        if (!lost.IsKeyboardFocusWithin && FocusManager.GetFocusedElement(this) != lost) return;

        Dispatcher.BeginInvoke(() =>
        {
            FocusManager.SetFocusedElement(this, gained);
            if (IsActive) Keyboard.Focus(gained);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
