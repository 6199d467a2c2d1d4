/*
 * Settings page code-behind that loads its markup and handles message closing.
 */
using System.Windows;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class ComponentsPageView
{
    public ComponentsPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when DataContext is not a ComponentsPage.
    /// </summary>
    private void OnMessageClosed(object sender, RoutedEventArgs e)
        => (DataContext as ComponentsPage)?.DismissMessage();
}
