/*
 * Stops the update panel from shrinking when the view model changes stage, and refreshes the view
 * model on a language switch. The window follows whichever UpdateViewModel is its DataContext and
 * records its Stage. On close, it unhooks both that view model and the static language event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Pelbezo.App.Localization;

namespace Pelbezo.App.Services.Integration.Ui
{
  public partial class UpdateWindow
  {
    private UpdateStage? _stage;

    public UpdateWindow()
    {
      InitializeComponent();
      DataContextChanged += (_, e) =>
      {
        if (e.OldValue is UpdateViewModel old) old.PropertyChanged -= OnViewModelChanged;
        if (e.NewValue is UpdateViewModel vm)
        {
          vm.PropertyChanged += OnViewModelChanged;
          _stage = vm.Stage;
        }
      };
      // The event is static and would otherwise keep a reference to this window, so the handler is
      // removed on Closed.
      LocalizationManager.LanguageChanged += OnLanguageChanged;
      Closed += (_, _) =>
      {
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
        if (DataContext is UpdateViewModel v) v.PropertyChanged -= OnViewModelChanged;
      };
    }

    internal double HeightFloor => Root.MinHeight;

    private void OnLanguageChanged(object? sender, EventArgs e) =>
      (DataContext as UpdateViewModel)?.Refresh();

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
      // Every property change arrives here; only a new Stage pins the height.
      if (sender is not UpdateViewModel vm || vm.Stage == _stage) return;
      _stage = vm.Stage;
      HoldHeight();
    }

    /// <summary>Pin the panel so it can only grow.</summary>
    internal void HoldHeight()
    {
      double height = Root.ActualHeight;
      // For example, ActualHeight 240 over MinHeight 200 sets 240; a later 180 leaves it at 240.
      if (height > Root.MinHeight) Root.MinHeight = height; // Never shrinks.
    }

    /// <summary>Re-measure the panel at the window's width, immediately rather than on
    /// the next layout pass.</summary>
    internal void LayOutContent()
    {
      Root.Measure(new Size(Width, double.PositiveInfinity));
      Root.Arrange(new Rect(Root.DesiredSize));
    }
  }
}
