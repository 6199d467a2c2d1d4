using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

public partial class RequestExtrasPanel : UserControl
{
    public RequestExtrasPanel()
    {
        InitializeComponent();
    }

    /// <summary>The referrer box, for the new-download dialog's Ctrl+V bridge</summary>
    public TextBox ReferrerInput => ReferrerBox;

    /// <summary>The username box, for the new-download dialog's Ctrl+V bridge</summary>
    public TextBox UserInput => UserBox;

    /// <summary>PasswordBox does not bind: the hosting viewmodel writes the field directly</summary>
    public void SetPassword(string password)
    {
        if (PasswordInput.Password != password) PasswordInput.Password = password;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ISignInFields credentials)
            credentials.Password = PasswordInput.Password;
    }
}
