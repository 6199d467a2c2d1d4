
/*
 * Settings page code-behind that just loads its markup through InitializeComponent.
 */
namespace Pelbezo.App.Views.Settings;

public partial class DownloadsPageView
{
    public DownloadsPageView()
    {
        InitializeComponent();
    }
}
