using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class ProxyPageView : UserControl
{
    private ProxyPage? _page;

    // Guards writes this view makes to the password box so they do not echo back
    // into the page as a typed password.
    private bool _clearing;

    public ProxyPageView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as ProxyPage);
        Unloaded += (_, _) => Attach(null);
        Loaded += (_, _) => Attach(DataContext as ProxyPage);
    }

    private void Attach(ProxyPage? page)
    {
        if (ReferenceEquals(page, _page))
            return;

        if (_page is not null)
            _page.PasswordCleared -= OnPasswordCleared;
        _page = page;
        if (_page is null)
            return;

        _page.PasswordCleared += OnPasswordCleared;
        // The page owns the pending password; the box only mirrors it.
        var pending = _page.PendingPassword;
        if (pending is not null && Password.Password != pending)
        {
            _clearing = true;
            try { Password.Password = pending; }
            finally { _clearing = false; }
        }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_clearing)
            return;
        _page?.SetPassword(Password.Password);
    }

    private void OnPasswordCleared()
    {
        _clearing = true;
        try { Password.Clear(); }
        finally { _clearing = false; }
    }

    private void OnTestClosed(object sender, RoutedEventArgs e) => _page?.ClearTestResult();
}
