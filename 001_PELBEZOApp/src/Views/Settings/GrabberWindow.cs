/*
 * Code-behind for the grabber window. It builds one menu entry per queue, bound to the view
 * model's add command, and subscribes to the view model's events and property changes to keep the
 * header tick, Source column and filter direction in step. Scrolling, resizing and container
 * generation all feed PostShownRows, which merges a burst of triggers into one background pass
 * that reports the rendered rows to the view model. Header clicks replace the view's single sort
 * description and light that column's arrow. Closing the window unhooks the view model handlers
 * and disposes the view model.
 */
using Pelbezo.App.Controls;
using Pelbezo.App.ViewModels.Settings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Pelbezo.App.Views.Settings;

/// <summary>
/// Lists the links grabbed from a page or handed over by the extension, and adds the ticked ones to a queue.
/// </summary>
public partial class GrabberWindow: PelbezoWindow
{
	readonly GrabberViewModel _vm;

	/// <summary>
	/// Column key whose header arrow is lit, if any.
	/// </summary>
	string? _sortKey;

	/// <summary>
	/// Whether the lit column sorts descending.
	/// </summary>
	bool _sortDescending;

	/// <summary>
	/// True while a shown-rows pass is queued on the dispatcher; PostShownRows checks it so further
	/// triggers before that pass runs add no extra work.
	/// </summary>
	bool _shownRowsPosted;

	public GrabberWindow( GrabberViewModel vm )
	{
		InitializeComponent();
		_vm         = vm;
		DataContext = vm;

		foreach ( var queue in vm.Queues )
		{
			var label = new TextBlock();
			// The header is a TextBlock bound to the queue's Label, so a changed label shows
			// without rebuilding the menu; the queue object itself is the command parameter.
			label.SetBinding( TextBlock.TextProperty, new Binding( nameof( QueueOption.Label ) ) { Source = queue } );
			QueueMenu.Items.Add( new MenuItem { Command = vm.AddToQueueCommand, CommandParameter = queue, Header = label } );
		}

		vm.Added              += OnAdded;
		vm.PropertyChanged    += OnViewModelChanged;
		vm.FocusAddressRequested += OnFocusAddressRequested;
		vm.FocusFolderRequested  += OnFocusFolderRequested;
		// Focus and the first tick and shown-rows refresh wait for Loaded, when the visual tree
		// exists. Extension hand-offs start in the result list, while manual use starts in the
		// page address with its text selected.
		Loaded  += ( _, _ ) =>
		          {
			          if ( vm.IsFromExtension )
				          Results.Focus();
			          else
			          {
				          PageAddress.Focus();
				          PageAddress.SelectAll();
			          }

			          UpdateHeaderCheck();
			          PostShownRows();
		          };
		Closed += ( _, _ ) =>
		          {
			          // Removing the handlers before Dispose stops the view model from calling
			          // back into a closed window.
			          vm.Added -= OnAdded;
			          vm.PropertyChanged -= OnViewModelChanged;
			          vm.FocusAddressRequested -= OnFocusAddressRequested;
			          vm.FocusFolderRequested  -= OnFocusFolderRequested;
			          vm.Dispose();
		          };
		PageAddress.PreviewKeyDown += OnAddressKeyDown;
		Results.SizeChanged += ( _, _ ) =>
		                       {
			                       SettingsLayout.FillColumn( Results, 5, 160 );
			                       PostShownRows();
		                       };
		// ScrollChanged bubbles up from the list's inner ScrollViewer, so AddHandler on the list
		// catches it. Generator status changes cover containers realized after the scroll settles.
		Results.AddHandler( ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler( ( _, _ ) => PostShownRows() ) );
		Results.ItemContainerGenerator.StatusChanged += ( _, _ ) => PostShownRows();
		SettingsLayout.FitComboToItems( Category, 220, 320 );
		Filter.TextChanged += ( _, _ ) => UpdateFilterDirection();
		UpdateSourceColumn();
		UpdateFilterDirection();
	}

	public GrabberViewModel ViewModel => _vm;

	void OnAdded() => Close();

	void OnClose( object sender, RoutedEventArgs e ) => Close();

	void OnMessageClosed( object sender, RoutedEventArgs e ) => _vm.DismissMessage();

	void OnViewModelChanged( object? sender, System.ComponentModel.PropertyChangedEventArgs e )
	{
		// Only these three properties affect the window; every other notification is ignored.
		switch ( e.PropertyName )
		{
			case nameof( GrabberViewModel.SelectedCount ):
			case nameof( GrabberViewModel.VisibleCount ):
				UpdateHeaderCheck();
				break;
			case nameof( GrabberViewModel.ShowSourceColumn ):
				UpdateSourceColumn();
				break;
			case nameof( GrabberViewModel.UseRegex ):
				UpdateFilterDirection();
				break;
		}
	}

	/// <summary>
	/// Adds and removes the Source column when the page-scan setting changes.
	/// </summary>
	void UpdateSourceColumn()
	{
		// Without a GridView there are no columns to add or remove.
		if ( Results.View is not GridView grid )
			return;
		var present = grid.Columns.Contains( SourceColumn );
		// The Contains check means repeated notifications never add the column twice or remove a
		// missing one.
		if ( _vm.ShowSourceColumn && !present )
			grid.Columns.Add( SourceColumn );
		else if ( !_vm.ShowSourceColumn && present )
			grid.Columns.Remove( SourceColumn );
		SettingsLayout.FillColumn( Results, 5, 160 );
	}

	void UpdateFilterDirection()
	{
		var text = Filter.Text;
		// A regex pattern is always laid out left to right. Other text is forced left to right
		// only when Ui.DetectDirection says so; otherwise the local value is cleared so the
		// inherited direction applies, as it does for empty text with regex off.
		if ( _vm.UseRegex || text.Length > 0 && Ui.DetectDirection( text ) == FlowDirection.LeftToRight )
			Filter.FlowDirection = FlowDirection.LeftToRight;
		else
			Filter.ClearValue( FrameworkElement.FlowDirectionProperty );
	}

	/// <summary>
	/// Copies the highlighted row's or the selected rows' addresses.
	/// </summary>
	void OnCopyAddresses( object sender, RoutedEventArgs e )
	{
		var rows = Results.SelectedItems.OfType<GrabbedRow>().ToList();
		// Multi-selection wins. With nothing selected the current item is used, and if there is
		// none an empty list is passed on.
		if ( rows.Count == 0 )
			if ( Results.Items.CurrentItem is GrabbedRow current )
				rows.Add( current );
		_vm.CopyAddresses( rows );
	}

	/// <summary>
	/// Mirrors the selection set into the header tick: ticked, dashed for partial, empty.
	/// </summary>
	void UpdateHeaderCheck()
	{
		// For example, 0 selected gives false, 10 of 10 gives true, and 3 of 10 gives null, the
		// dashed mark. With 0 visible and 0 selected it shows false.
		HeaderCheck.IsChecked = _vm.SelectedCount == 0 ? false
		                      : _vm.SelectedCount == _vm.VisibleCount ? true : null;
	}

	/// <summary>
	/// A dashed mark selects everything; clicking with nothing ticked also selects everything.
	/// </summary>
	void OnHeaderCheckClick( object sender, RoutedEventArgs e )
	{
		// Only a fully ticked, non-empty set is cleared. A partial or empty set selects all,
		// including when nothing is visible.
		var command = _vm.SelectedCount == _vm.VisibleCount && _vm.VisibleCount > 0 ? _vm.SelectNoneCommand : _vm.SelectAllCommand;
		if ( command.CanExecute( null ) )
			command.Execute( null );
		// Recomputing from the counts overrides the check box's own toggle, which the handled flag
		// stops from going further.
		UpdateHeaderCheck();
		e.Handled = true;
	}

	void OnAddressKeyDown( object sender, KeyEventArgs e )
	{
		if ( e.Key != Key.Enter )
			return;
		// Enter is swallowed even when the scan cannot run, so it never reaches other handlers.
		if ( _vm.ScanCommand.CanExecute( null ) )
			_vm.ScanCommand.Execute( null );
		e.Handled = true;
	}

	void OnFocusAddressRequested() => FocusBox( PageAddress );

	void OnFocusFolderRequested() => FocusBox( Folder );

	void FocusBox( TextBox box )
	{
		// Posting at Input priority lets the focus and selection land after the work that raised
		// the request has finished.
		Dispatcher.BeginInvoke( () =>
		                        {
			                        box.Focus();
			                        box.SelectAll();
		                        }, System.Windows.Threading.DispatcherPriority.Input );
	}

	void PostShownRows()
	{
		if ( _shownRowsPosted )
			return; // one pass over the rendered rows is enough; coalesce the burst

		_shownRowsPosted = true;
		Dispatcher.BeginInvoke( () =>
		                        {
			                        _shownRowsPosted = false;
			                        _vm.ShowingRows( ShownRows() );
		                        }, System.Windows.Threading.DispatcherPriority.Background );
	}

	/// <summary>
	/// The rows currently rendered within one and a half viewport heights, computed from the
	/// virtualizing panel's actual container children.
	/// </summary>
	internal List<GrabbedRow> ShownRows()
	{
		var rows = new List<GrabbedRow>();
		// An empty list comes back while the list is hidden or before its virtualizing panel
		// exists.
		if ( !Results.IsVisible || FindDescendant<VirtualizingPanel>( Results ) is not { } panel )
			return rows;

		var viewport = panel as DependencyObject;
		// Walks up from the panel to the ScrollContentPresenter, which is the viewport the bounds
		// are measured against.
		while ( viewport is not null && viewport is not ScrollContentPresenter )
			viewport = VisualTreeHelper.GetParent( viewport );
		if ( viewport is not ScrollContentPresenter presenter )
			return rows;

		// For example, a 400-unit viewport gives a limit of 600. A row spanning 580 to 610 counts,
		// and a row ending at 0 or above does not.
		var limit = presenter.ActualHeight * 1.5;
		foreach ( UIElement child in panel.Children )
		{
			// Containers that are collapsed or no longer under the presenter are skipped.
			if ( child is not ListViewItem item || !child.IsVisible || !item.IsDescendantOf( presenter ) )
				continue;
			if ( Results.ItemContainerGenerator.ItemFromContainer( item ) is not GrabbedRow row )
				continue;
			var bounds = item.TransformToAncestor( presenter ).TransformBounds( new Rect( item.RenderSize ) );
			if ( bounds.Bottom > 0 && bounds.Top < limit )
				rows.Add( row );
		}
		return rows;
	}

	static T? FindDescendant<T>( DependencyObject root ) where T: DependencyObject
	{
		// Depth-first search that returns the first match in child order, or null when none
		// exists.
		for ( int i = 0; i < VisualTreeHelper.GetChildrenCount( root ); i++ )
		{
			var child = VisualTreeHelper.GetChild( root, i );
			if ( child is T found )
				return found;
			if ( FindDescendant<T>( child ) is { } deeper )
				return deeper;
		}
		return null;
	}

	void OnResultsPreviewKeyDown( object sender, KeyEventArgs e )
	{
		// Only plain Space toggles ticks; modified Space is left to the ListView.
		if ( e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None )
			return;
		// Virtualization keeps the keyboard focus on the scrolled-away container, no
		// longer bound to an item; resolve the key's logical target instead.
		var target = e.OriginalSource as DependencyObject;
		if ( target is null || ItemsControl.ContainerFromElement( Results, target ) is not ListViewItem container )
			return;
		// The key is marked handled only when rows were toggled, so the ListView's own Space
		// behavior runs otherwise.
		if ( ToggleTicks( container.DataContext as GrabbedRow ) )
			e.Handled = true;
	}

	/// <summary>
	/// The rows space toggles: every selected row, or just <paramref name="fallback"/> when
	/// nothing is selected.
	/// </summary>
	internal bool ToggleTicks( GrabbedRow? fallback )
	{
		var rows = Results.SelectedItems.OfType<GrabbedRow>().ToList();
		if ( rows.Count == 0 && fallback is not null )
			rows.Add( fallback );
		if ( rows.Count == 0 )
			return false;
		// Rows all ticked are all unticked; otherwise all are ticked. For example, 2 of 3 ticked
		// leaves all 3 ticked.
		bool tick = !rows.All( r => r.IsChecked );
		foreach ( var row in rows )
			row.IsChecked = tick;
		return true;
	}

	void OnHeaderClick( object sender, RoutedEventArgs e )
	{
		// Headers with no column or no column key, such as the filler header, do nothing.
		if ( e.OriginalSource is not GridViewColumnHeader { Column: { } column } header
		  || Ui.GetColumnKey( column ) is not { } key )
			return;
		// Clicking the lit column flips its direction, and a new column starts ascending. For
		// example, name ascending, then name gives descending, then size gives ascending.
		_sortDescending = _sortKey == key && !_sortDescending;
		_sortKey        = key;
		var property = key switch
		{
			"name" => nameof( GrabbedRow.FileName ),
			"type" => nameof( GrabbedRow.KindText ),
			"ext"  => nameof( GrabbedRow.Extension ),
			"size" => nameof( GrabbedRow.Size ),
			"url"  => nameof( GrabbedRow.Url ),
			_      => nameof( GrabbedRow.FoundOn ),
		};
		// DeferRefresh makes the clear and the add cause one refresh instead of two.
		using ( _vm.View.DeferRefresh() )
		{
			_vm.View.SortDescriptions.Clear();
			_vm.View.SortDescriptions.Add( new System.ComponentModel.SortDescription( property, _sortDescending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending ) );
		}
		// The clicked column gets its direction and every other column is cleared with null.
		if ( Results.View is GridView grid )
			foreach ( var col in grid.Columns )
				Ui.SetSortDirection( col, ReferenceEquals( col, column )
					? _sortDescending ? System.ComponentModel.ListSortDirection.Descending
					                  : System.ComponentModel.ListSortDirection.Ascending
					: null );
	}
}
