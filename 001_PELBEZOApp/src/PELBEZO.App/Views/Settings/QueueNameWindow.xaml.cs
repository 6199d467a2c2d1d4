/*
 * Asks for a queue name; the name box is focused and selected on load, and OK closes the dialog
 * with a true result only when the view model validates.
 */
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class QueueNameWindow : Pelbezo.App.Controls.PelbezoWindow
{
    private readonly QueueNameViewModel _vm;

    public QueueNameWindow(QueueNameViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (_vm.Validate())
        {
            CloseDialog(true);
            return;
        }
        // On failure the dialog stays open and the name is reselected, so typing replaces it.
        NameBox.Focus();
        NameBox.SelectAll();
    }
}
