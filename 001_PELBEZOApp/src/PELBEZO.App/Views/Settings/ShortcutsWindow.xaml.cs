using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

/// <summary>The keyboard shortcuts reference (Help › Keyboard shortcuts): read-only, grouped by where they work.</summary>
public partial class ShortcutsWindow : PelbezoWindow
{
    public ShortcutsWindow(ShortcutsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Closed += (_, _) => vm.Dispose();
    }
}
