using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// Asks whether a link just copied to the clipboard should be downloaded. It comes up over
/// whatever the user is doing, so it has no owner and stays on top.
/// </summary>
public partial class ClipboardPromptWindow
{
    public ClipboardPromptWindow(ClipboardPromptViewModel vm, IDownloadsServices services)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        Loaded += (_, _) => DialogFocus.Set(this, DownloadButton);
        Closed += (_, _) => vm.Dispose();
    }
}
