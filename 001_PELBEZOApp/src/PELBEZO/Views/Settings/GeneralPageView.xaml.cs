
/*
 * Code-behind for a settings page; the constructor only loads markup.
 */
namespace Pelbezo.App.Views.Settings;

public partial class GeneralPageView
{
    public GeneralPageView()
    {
        InitializeComponent();
    }
}
