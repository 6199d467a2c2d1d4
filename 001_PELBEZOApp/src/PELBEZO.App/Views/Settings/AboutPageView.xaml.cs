/*
 * Builds this user control's visual tree from its paired XAML markup and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Pelbezo.App.Views.Settings;

public partial class AboutPageView : UserControl
{
    public AboutPageView() => InitializeComponent();
}
