
/*
 * Settings page code-behind whose only work is loading its markup.
 */
namespace Pelbezo.App.Views.Settings;

public partial class ConnectionPageView
{
    public ConnectionPageView()
    {
        InitializeComponent();
    }
}
