using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Downloads;

namespace Pelbezo.App.Views.Downloads;

/// <summary>File info window for a new download: name, address, category, folder and
/// description, with a Download-later menu listing the queues.</summary>
public partial class FileInfoWindow : PelbezoWindow
{
    readonly FileInfoViewModel _vm;

    public FileInfoWindow(FileInfoViewModel vm, IDownloadsServices services)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        vm.Interaction = new WindowInteraction(this, services);
        vm.PropertyChanged += OnViewModelChanged;
        vm.FocusNameRequested += OnFocusNameRequested;
        BuildLaterMenu();

        Loaded += (_, _) => DialogFocus.Set(this, NameBox, SelectNameStem);

        Closed += (_, _) => { vm.PropertyChanged -= OnViewModelChanged; vm.FocusNameRequested -= OnFocusNameRequested; vm.Dispose(); };
    }

    void OnFocusNameRequested(object? sender, EventArgs e)
    {
        Keyboard.Focus(NameBox);
        SelectNameStem();
    }

    /// <summary>Selects the name without its extension; a name without one is selected whole.</summary>
    void SelectNameStem()
    {
        var name = NameBox.Text ?? "";
        var dot = name.LastIndexOf('.');
        NameBox.Select(0, dot > 0 ? dot : name.Length);
    }

    void BuildLaterMenu()
    {
        LaterMenu.Items.Clear();
        foreach (var queue in _vm.Queues)
            LaterMenu.Items.Add(new MenuItem
            {
                Header = new TextBlock { Text = queue.Name },
                Command = _vm.DownloadLaterCommand,
                CommandParameter = queue.Id,
                FontWeight = queue.IsMain ? FontWeights.SemiBold : FontWeights.Normal,
            });
        if (LaterMenu.Items.Count > 0) LaterMenu.Items.Add(new Separator());
        // Last entry: add to the list without a queue.
        var listOnly = new MenuItem
        {
            Command = _vm.DownloadLaterCommand,
            CommandParameter = "",
        };
        listOnly.SetResourceReference(HeaderedItemsControl.HeaderProperty, "S.Dl.FileInfo.ListOnly");
        LaterMenu.Items.Add(listOnly);
    }

    void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(FileInfoViewModel.Queues)) BuildLaterMenu();
    }

    /// <summary>Leaving the address box commits the address.</summary>
    void OnUrlLostFocus(object sender, KeyboardFocusChangedEventArgs e) => _vm.CommitUrl();

    /// <summary>Enter commits the address; the key is handled only when the address was
    /// accepted, otherwise it keeps its normal routing.</summary>
    void OnUrlKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (_vm.CommitUrl()) e.Handled = true;
    }
}
