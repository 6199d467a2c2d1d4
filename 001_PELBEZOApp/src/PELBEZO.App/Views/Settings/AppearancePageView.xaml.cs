using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RadioButton = System.Windows.Controls.RadioButton;
using UserControl = System.Windows.Controls.UserControl;

namespace Pelbezo.App.Views.Settings;

public partial class AppearancePageView : UserControl
{
    public AppearancePageView()
    {
        InitializeComponent();

        // Bring the current language into view once the page is shown.
        Loaded += (_, _) =>
        {
            if (Languages.SelectedItem is { } selected) Languages.ScrollIntoView(selected);
        };
    }

    // Each theme preview carries its radio button in Tag: a click on the
    // preview picks that theme.
    private void OnPreviewClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RadioButton { IsEnabled: true } radio }) return;

        radio.IsChecked = true;
        radio.Focus();
        e.Handled = true;
    }
}
