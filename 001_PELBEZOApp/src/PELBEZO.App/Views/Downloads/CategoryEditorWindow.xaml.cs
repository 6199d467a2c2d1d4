using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>
/// Makes a new category from a download dialog ("Add category" beside the category list),
/// with the file's extension already filled in. The Options pages edit categories with the
/// Settings editor instead.
/// </summary>
public partial class CategoryEditorWindow
{
    public CategoryEditorWindow(CategoryEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this);
        Loaded += (_, _) => DialogFocus.Set(this, NameBox);
        Closed += (_, _) => vm.Dispose();
    }
}
