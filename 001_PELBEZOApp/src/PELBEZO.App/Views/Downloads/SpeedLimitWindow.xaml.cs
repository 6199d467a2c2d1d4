using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// The speed-limit popup for one download: unlimited or a limit in KB/s. Non-modal, so the
/// download keeps going.
/// </summary>
public partial class SpeedLimitWindow
{
    public SpeedLimitWindow(SpeedLimitViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this);
        // Focus goes to the unlimited choice when no limit is set, otherwise to the value's text.
        Loaded += (_, _) =>
        {
            if (vm.IsUnlimited)
            {
                DialogFocus.Set(this, UnlimitedRadio);
            }
            else if (IsActive)
            {
                ValueBox.FocusText();
            }
            else
            {
                // Not active: the text box only becomes the window's focused element
                if (ValueBox.Template?.FindName("PART_Text", ValueBox) is TextBox text)
                    DialogFocus.Set(this, text, text.SelectAll);
            }
        };
        Closed += (_, _) => vm.Dispose();
    }
}
