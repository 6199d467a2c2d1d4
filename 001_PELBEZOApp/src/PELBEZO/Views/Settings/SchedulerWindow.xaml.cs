using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;

public partial class SchedulerWindow: Controls.PelbezoWindow {
	private readonly SchedulerViewModel _vm;

	public SchedulerWindow(SchedulerViewModel vm) {
		InitializeComponent();
		this._vm = vm;
		this.DataContext = vm;
		vm.CloseRequested += this.OnCloseRequested;
		this.Loaded += (_, _) => this.QueueList.Focus();

		this.FileList.SizeChanged += (_, _) => this.FitFileColumns();
		this.FileList.Loaded += (_, _) => {
			this.FitFileColumns();
			// The static event is joined only while loaded and left on unload, so it doesn't keep
			// a closed window alive.
			Localization.LocalizationManager.LanguageChanged += this.OnLanguageChanged;
		};
		this.FileList.Unloaded += (_, _) => Localization.LocalizationManager.LanguageChanged -= this.OnLanguageChanged;

		SettingsLayout.FitComboToItems(this.WhenDone, 200, 340);

		// The window owns the model: closing disposes it.
		this.Closed += (_, _) => {
			vm.CloseRequested -= this.OnCloseRequested;
			vm.Dispose();
		};
	}

	/// <summary>The scheduler model this window presents.</summary>
	public SchedulerViewModel ViewModel => this._vm;

	/// <summary>Brings one of the tabs to the front; the index is clamped to the tabs there are.</summary>
	public void SelectTab(int index) =>
		this.Tabs.SelectedIndex = System.Math.Clamp(index, 0, this.Tabs.Items.Count - 1);

	private void OnCloseRequested(bool ok) => this.CloseDialog(ok);

	private void OnLanguageChanged(object? sender, System.EventArgs e) =>
		this.Dispatcher.BeginInvoke(this.FitFileColumns, System.Windows.Threading.DispatcherPriority.Loaded);

	/// <summary>Fits the Status column to the longest status in any language, then
	/// reserves the file column's share.</summary>
	private void FitFileColumns() {
		double statusWidth = QueueFileRow.StatusWords().Max(word => SettingsLayout.TextWidth(this.FileList, word));
		this.StatusColumn.Width = System.Math.Ceiling(
			System.Math.Max(statusWidth, SettingsLayout.TextWidth(this.FileList, Localization.Loc.Get("S.Column.Status"))) + 28);
		SettingsLayout.FillColumn(this.FileList, 1);
	}


	private void OnQueueListKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
		ICommand? command = e.Key switch {
			Key.Delete => this._vm.DeleteQueueCommand,
			Key.F2 => this._vm.RenameQueueCommand,
			Key.Insert => this._vm.NewQueueCommand,
			_ => null
		};
		if (command is null || !command.CanExecute(null)) return;
		command.Execute(null);
		e.Handled = true;
	}

	private void OnFileListPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
		// Keys typed into an editable text box stay with the box, so Delete and Ctrl+arrows edit
		// text instead of the list.
		if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;
		if (this.HandleFileListKey(e.Key, Keyboard.Modifiers)) e.Handled = true;
	}

	/// <summary>The file list's keys - Ctrl+Up/Ctrl+Down/Delete - independent of the UI.</summary>
	internal bool HandleFileListKey(Key key, ModifierKeys modifiers) {
		ICommand? command = key switch {
			Key.Up when modifiers == ModifierKeys.Control => this._vm.MoveUpCommand,
			Key.Down when modifiers == ModifierKeys.Control => this._vm.MoveDownCommand,
			Key.Delete when modifiers == ModifierKeys.None => this._vm.RemoveFileCommand,
			_ => null
		};
		if (command is null) return false;
		if (command.CanExecute(null))
		{
			command.Execute(null);
			this.KeepSelectedFileFocused();
		}

		// The key counts as handled even when the command can't run, so Ctrl+Up on the top row
		// doesn't also move the selection.
		return true;
	}

	/// <summary>Moving a file re-sorts the list, and the regenerated rows don't carry
	/// keyboard focus - so the selected row is focused again for the next
	/// Ctrl+Up/Ctrl+Down/Delete.</summary>
	private void KeepSelectedFileFocused() {
		if (this._vm.SelectedFile is not { } selected) return;
		this.FileList.ScrollIntoView(selected);
		// Forces the scrolled-to row's container to exist, or ContainerFromItem may return null.
		this.FileList.UpdateLayout();
		if (this.FileList.ItemContainerGenerator.ContainerFromItem(selected) is ListViewItem row)
			row.Focus();
	}
}
