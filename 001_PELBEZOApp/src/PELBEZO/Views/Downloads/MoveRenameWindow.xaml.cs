using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>"Move/Copy file to..." / "Rename file to..." — simple save dialogs with a name box
/// and a folder combo.</summary>
public partial class MoveRenameWindow : PelbezoWindow
{
    public MoveRenameWindow(MoveRenameViewModel vm, IDownloadsServices services)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        Loaded += (_, _) => DialogFocus.Set(this, NameBox, () =>
        {
            var name = NameBox.Text ?? "";
            var dot = name.LastIndexOf('.');
            NameBox.Select(0, dot > 0 ? dot : name.Length);
        });
        // The file may have moved or vanished while the dialog was in the background.
        Activated += (_, _) => vm.RefreshState();
        Closing += (_, e) => e.Cancel = vm.IsBusy;     // a busy dialog can't be closed
        Closed += (_, _) => vm.Dispose();
    }
}
