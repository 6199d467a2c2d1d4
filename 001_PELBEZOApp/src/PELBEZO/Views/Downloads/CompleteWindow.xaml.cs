using System.Windows;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>Notice shown when a download finishes: opens the file or its folder, and the file
/// can be dragged out of the window.</summary>
public partial class CompleteWindow : PelbezoWindow
{
    readonly CompleteViewModel _vm;
    /// <summary>The press position on the drag grip; null between presses.</summary>
    Point? _dragOrigin;

    public CompleteWindow(CompleteViewModel vm, IDownloadsServices services)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);

        vm.PropertyChanged += OnViewModelChanged;
        UpdateDefaultButton();

        Loaded += (_, _) =>
        {
            // Open when the file is there, Open-folder otherwise.
            DialogFocus.Set(this, vm.FileExists ? OpenButton : OpenFolderButton);
        };

        // The file may have been moved or deleted while the window was in the background.
        Activated += (_, _) => vm.RefreshFileState();

        Closed += (_, _) => { vm.PropertyChanged -= OnViewModelChanged; vm.SaveChoice(); vm.Dispose(); };
    }

    public CompleteViewModel ViewModel => _vm;

    void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CompleteViewModel.FileExists) or nameof(CompleteViewModel.IsMissing) or null or "")
            UpdateDefaultButton();
    }

    /// <summary>Makes Open the default button when the file exists, Open-folder otherwise.</summary>
    void UpdateDefaultButton()
    {
        var exists = _vm.FileExists;
        OpenButton.Style       = (Style)FindResource(exists ? "Button.PrimaryDialog" : "Button.Dialog");
        OpenButton.IsDefault   = exists;
        OpenFolderButton.Style = (Style)FindResource(exists ? "Button.Dialog" : "Button.PrimaryDialog");
        OpenFolderButton.IsDefault = !exists;
    }

    // ---- Dragging the file out, into Explorer (or wherever). ----

    void OnDragStart(object sender, MouseButtonEventArgs e) => _dragOrigin = e.GetPosition(this);

    void OnDragMove(object sender, MouseEventArgs e)
    {
        if (_dragOrigin is not { } origin || e.LeftButton != MouseButtonState.Pressed)
        {
            _dragOrigin = null;     // released/cancelled somewhere we didn't hear: the gesture is off
            return;
        }
        var delta = e.GetPosition(this) - origin;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragOrigin = null;         // a gesture, once begun, is the OS's until it's over

        if (!_vm.FileExists) return;   // nothing to drag
        var data = new DataObject();
        data.SetFileDropList([_vm.FilePath]);
        var effect = System.Windows.DragDrop.DoDragDrop(DragSource, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        // A move takes the file away from where the model last saw it.
        if (effect.HasFlag(DragDropEffects.Move)) _vm.RefreshFileState();
        if (!_vm.FileExists) Close();
    }
}
