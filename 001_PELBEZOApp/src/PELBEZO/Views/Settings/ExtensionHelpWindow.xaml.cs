/*
 * Window code-behind that binds an ExtensionHelpViewModel, disposes it when the window closes, and
 * forwards message dismissal to it.
 */
using System.Windows;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class ExtensionHelpWindow
{
    /// <summary>
    /// Kept so the message-closed handler can reach the view model.
    /// </summary>
    private readonly ExtensionHelpViewModel _vm;

    public ExtensionHelpWindow(ExtensionHelpViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // Dispose the view model however the window gets closed.
        Closed += (_, _) => vm.Dispose();
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseDialog(true);

    private void OnMessageClosed(object sender, RoutedEventArgs e) => _vm.DismissMessage();
}
