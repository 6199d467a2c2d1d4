using System.Windows.Controls;

namespace Pelbezo.App.Views.Settings;

/// <summary>Options › Speed limiter: the app-wide download ceiling, switched on from the toolbar or here.</summary>
public partial class SpeedLimiterPageView : UserControl
{
    public SpeedLimiterPageView()
    {
        InitializeComponent();
    }
}
