using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// The batch download dialog: a list of addresses, or one address with a range in it, previewed
/// as the addresses it stands for before they are added.
/// </summary>
public partial class BatchWindow
{
    public BatchWindow(BatchViewModel vm, IDownloadsServices services)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        Loaded += (_, _) => DialogFocus.Set(this, vm.IsPatternMode ? PatternBox : ListTextBox);
        Closing += (_, e) => e.Cancel = vm.IsBusy; // the downloads are being added
        Closed += (_, _) => vm.Dispose();
    }
}
