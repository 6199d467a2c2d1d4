/*
 * Code-behind for the notifications settings page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Pelbezo.App.Views.Settings;

public partial class NotificationsPageView: UserControl
{
	public NotificationsPageView()
	{
		InitializeComponent();
	}
}
