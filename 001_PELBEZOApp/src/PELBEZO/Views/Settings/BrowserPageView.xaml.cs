using System.Windows;
using System.Windows.Input;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class BrowserPageView
{
    public BrowserPageView()
    {
        InitializeComponent();
        NewSite.PreviewKeyDown += OnNewSiteKeyDown;
    }

    private BrowserPage? Page => DataContext as BrowserPage;

    private void OnMessageClosed(object sender, RoutedEventArgs e) => Page?.DismissMessage();

    private void OnNewSiteKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the text box submits the new site. No automatic default action fires for it, so
        // handle it directly instead of forcing this to be the Window's default (IsDefault) button.
        if (e.Key != Key.Enter
            || Page is not { } page
            || string.IsNullOrWhiteSpace(page.NewSite))
        {
            return;
        }

        page.AddSiteCommand.Execute(null);
        e.Handled = true;
    }

    private void OnSitesKeyDown(object sender, KeyEventArgs e)
    {
        // Delete on the focused list removes the selected site.
        if (e.Key != Key.Delete
            || Page is not { } page
            || !page.RemoveSiteCommand.CanExecute(null))
        {
            return;
        }

        page.RemoveSiteCommand.Execute(null);
        e.Handled = true;
    }
}
