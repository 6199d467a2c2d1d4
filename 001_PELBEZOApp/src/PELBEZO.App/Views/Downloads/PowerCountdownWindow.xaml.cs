using System.Windows;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// The countdown shown while the queue waits to power off.
/// </summary>
public partial class PowerCountdownWindow
{
    public PowerCountdownWindow(PowerCountdownViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this);
        Loaded += (_, _) => DialogFocus.Set(this, CancelButton);
        Closed += (_, _) => vm.Dispose();
    }
}
