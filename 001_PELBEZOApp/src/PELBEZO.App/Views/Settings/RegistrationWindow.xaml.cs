using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

/// <summary>
/// The license dialog.
/// </summary>
public partial class RegistrationWindow : Controls.PelbezoWindow
{
    private readonly RegistrationViewModel _vm;

    public RegistrationWindow(RegistrationViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.Activated += OnActivated;
        Loaded += (_, _) =>
        {
            // The key box takes focus only when a key can be entered.
            if (vm.CanEnterKey)
                KeyBox.Focus();
        };
        Closed += (_, _) =>
        {
            vm.Activated -= OnActivated;
            vm.Dispose();
        };
    }

    /// <summary>
    /// After activation the window's content changes, so once layout has settled the
    /// headline is announced to narrators and focus moves to the first control.
    /// </summary>
    private void OnActivated()
    {
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(Headline)
                ?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
            MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseDialog(_vm.IsLicensed);

    private void OnMessageClosed(object sender, RoutedEventArgs e) => _vm.DismissMessage();
}
