/*
 * Window that displays whatever third-party notices view model it is given.
 */
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class ThirdPartyNoticesWindow: Controls.PelbezoWindow {
	public ThirdPartyNoticesWindow(ThirdPartyNoticesViewModel vm) {
		this.InitializeComponent();
		this.DataContext = vm;
	}
}
