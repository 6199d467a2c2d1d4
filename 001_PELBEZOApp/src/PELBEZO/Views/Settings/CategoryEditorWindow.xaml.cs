using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class CategoryEditorWindow
{
    private readonly CategoryEditorViewModel _vm;

    public CategoryEditorWindow(CategoryEditorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += (_, _) =>
        {
            if (vm.IsBuiltIn)
            {
                Types.Focus();
            }
            else
            {
                NameBox.Focus();
            }
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (_vm.Validate())
        {
            CloseDialog(true);
            return;
        }

        // Jump to the first invalid field and select its content so the user can start fixing it
        // right away.
        if (_vm.FirstInvalidField is { } name
            && FindName(name) is TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
    }
}
