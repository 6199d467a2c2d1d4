/*
 * Routes category-list input to the SaveToPage view model: double-clicking a row edits that row,
 * Delete and F2 run delete and edit without an argument, and each resize refits the third column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Pelbezo.App.ViewModels.Settings;

namespace Pelbezo.App.Views.Settings;


public partial class SaveToPageView: UserControl {
	public SaveToPageView() {
		InitializeComponent();
		this.CategoryList.SizeChanged += (_, _) =>
			SettingsLayout.FillColumn(this.CategoryList, 2);
	}

	private SaveToPage? Page => this.DataContext as SaveToPage;


	private void OnCategoryDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
		// Clicks reaching no row, such as on a header or empty space, stay unhandled; a row click
		// is handled even when editing is disallowed.
		if ((e.OriginalSource is not DependencyObject source) || (FindRow(source) is not { DataContext: CategoryRow row })) return;
		if (Page?.EditCategoryCommand is { } edit && edit.CanExecute(row))
			edit.Execute(row);
		e.Handled = true;
	}

	private void OnCategoryKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
		if (Page is not { } page) return;
		if ((e.Key == System.Windows.Input.Key.Delete) && page.DeleteCategoryCommand.CanExecute(null))
			page.DeleteCategoryCommand.Execute(null);
		else if ((e.Key == System.Windows.Input.Key.F2) && page.EditCategoryCommand.CanExecute(null))
			page.EditCategoryCommand.Execute(null);
		else return;
		e.Handled = true;
	}

	private static ListViewItem? FindRow(DependencyObject d) {
		// Text elements such as Run are not Visuals, so from those the walk climbs through the
		// logical parent instead.
		while ((d is not null) && (d is not ListViewItem))
			d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
				? VisualTreeHelper.GetParent(d)
				: LogicalTreeHelper.GetParent(d);
		return d as ListViewItem;
	}
}
