using System;
using System.Windows;
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Media;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Views.Media;

/// <summary>The component-setup window. <see cref="Succeeded"/> reports whether setup
/// completed.</summary>
public partial class ComponentsSetupWindow : PelbezoWindow
{
    private readonly ComponentsSetupViewModel _vm;
    private readonly bool _autoStart;

    public ComponentsSetupWindow(ComponentsSetupViewModel vm, bool autoStart = true)
    {
        _vm = vm;
        _autoStart = autoStart;
        DataContext = vm;
        InitializeComponent();
        vm.CloseRequested += OnCloseRequested;
        ContentRendered += OnContentRendered;
        Closed += OnClosed;
    }

    public bool Succeeded { get; private set; }

    /// <summary>Begin setup once the window is actually on screen — not in the
    /// constructor, where its first progress updates would find nothing to show.</summary>
    private async void OnContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRendered;
        if (!_autoStart) return;
        try { await _vm.RunAsync(); }
        catch (Exception ex) { Log.Error("Component setup failed unexpectedly", ex); }
    }

    private void OnCloseRequested(bool success)
    {
        Succeeded = success;
        CloseDialog(success);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
        _vm.OnWindowClosed();

        // Closed without a verdict: a setup that already finished successfully still counts.
        if (!Succeeded)
            Succeeded = _vm.Succeeded && _vm.IsDone;
        _vm.Dispose();
    }
}
