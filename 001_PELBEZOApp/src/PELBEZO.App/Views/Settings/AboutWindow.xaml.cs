/*
 * Shows an about dialog bound to the view model it is given, and closes it from a close button.
 */
using System.Windows;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class AboutWindow : Pelbezo.App.Controls.PelbezoWindow
{
    public AboutWindow(AboutViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The window disposes the view model once it is closed, whichever way it closes.
        Closed += (_, _) => vm.Dispose();
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseDialog(true);
}
