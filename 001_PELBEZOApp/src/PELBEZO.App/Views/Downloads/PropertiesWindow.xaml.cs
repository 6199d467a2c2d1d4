using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// One download's properties: where the file goes, the description, the request the server
/// sees, and the integrity check. Non-modal, so it stays open while the download runs.
/// </summary>
public partial class PropertiesWindow
{
    private readonly PropertiesViewModel _vm;

    public PropertiesWindow(PropertiesViewModel vm, IDownloadsServices services)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        // The stored sign-in's password is shown in its box, which doesn't bind.
        PasswordBox.Password = vm.Password;
        Closed += (_, _) => vm.Dispose();
    }

    /// <summary>PasswordBox does not bind, so the viewmodel's field is fed directly</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.Password = PasswordBox.Password;
    }
}
