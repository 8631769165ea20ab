/*
 * Binds a data grid of account records to an accounts view model and keeps the two in step. The
 * constructor wires the grid and its sorting handler, and each new data context restores the saved
 * sort column and direction and initializes the column-visibility list from the view model. Each
 * sort writes the column index and direction back. Column events are subscribed once the grid is
 * initialized and are removed in Dispose. A right click on a header opens the columns popup.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using TradeApp.Controls.DataGrid;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Accounts;

/// <summary>
/// The accounts table of the prop edition, one row per account and board, on the accounts view
/// model; its sorting and column visibility go to that view model.
/// </summary>
internal sealed partial class AccountsTable : BaseTable
{
	public AccountsTable()
	{
		InitializeComponent();
		// Set before the Sorting subscription below, which goes through DataGrid.
		DataGrid = AccountsDataGrid;
		Type = TableType.Accounts;
		DataGrid.Sorting += OnSortingChanged;
		ColumnsVisibilityControl.DataContext = new TableVisibilityViewModel();
	}

	public AccountsTableViewModel? ViewModel => DataContext as AccountsTableViewModel;

	public override bool IsFiltered
	{
		// The getter reads the view model, while the setter only updates the grid, so a read after
		// a write need not return the value written.
		get => ViewModel?.IsFiltered == true;
		set => UpdateFilterable(DataGrid, value);
	}

	public override void OnDataGridInitialized()
	{
		ViewModel?.OnLoaded();
		// Paired with the unsubscribe in Dispose, which uses the same two handlers.
		DataGridExtension.SubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
	}

	public override void Dispose()
	{
		if (DataGrid is not null)
		{
			DataGrid.Sorting -= OnSortingChanged;
			DataGridExtension.UnsubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
		}

		// Only the widget's own view model is disposed here; in other cases it is only detached.
		if (ViewModel is { } viewModel)
		{
			viewModel.DetachFromVisualTree();
			if (viewModel.IsWidget)
				viewModel.Dispose();
		}

		base.Dispose();
	}

	internal void UpdateColumnsVisibilityControl()
	{
		// This runs on every data context change, so a new view model initializes the visibility
		// list again; it does nothing while there is no view model.
		if (ColumnsVisibilityControl.DataContext is TableVisibilityViewModel model && ViewModel is not null)
		{
			model.Initialize(ViewModel);
		}
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		ColumnsVisibilityControl.ListBox.ItemsSource = null;
		base.OnDetachedFromVisualTree(e);
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		if (ViewModel is { } viewModel)
		{
			// -1 is the saved marker for no sort column; any other value indexes the XAML columns.
			LastSortingColumn = viewModel.TableSortingColumnIndex == -1
				? null
				: DataGrid.Columns[viewModel.TableSortingColumnIndex];

			CurrentSortDirection = viewModel.TableSortingMode;
			RestoreSorting();
		}

		UpdateColumnsVisibilityControl();
		base.OnDataContextChanged(e);
	}

	private void DataGrid_PointerPressed(object? sender, PointerPressedEventArgs a)
	{
		var point = a.GetCurrentPoint(AccountsDataGrid);

		// The columns popup opens on a header cell, or anywhere once every column is hidden.
		if (UserControlUtility.IsRightButtonClicked(point, a.KeyModifiers)
			&& AccountsDataGrid.InputHitTest(point.Position) is StyledElement element
			&& (element.Parent is DataGridColumnHeader || element.Parent?.Parent is DataGridColumnHeader
				|| DataGrid.Columns.All(x => !x.IsVisible)))
		{
			ContextPopup.PlacementRect = new Rect(point.Position.X, point.Position.Y, 1d, 1d);
			ContextPopup.Open();
		}
	}

	private void OnDataGridRowHandler(object? sender, DataGridRowEventArgs a)
	{
		if (a.Row.DataContext is AccountRecord item)
		{
			// Runs as each row loads, so the record's Row and RowID follow the row that currently
			// shows it.
			item.Row = a.Row;
			item.RowID = a.Row.Index;
		}
	}

	private void OnSortingChanged(object? sender, DataGridColumnEventArgs a)
	{
		if (ViewModel is not { } viewModel)
			return;

		// Sorting the third column gives index 2, and OnDataContextChanged later restores
		// DataGrid.Columns[2]; with no column, -1 is saved.
		var index = LastSortingColumn is null ? -1 : DataGrid.Columns.IndexOf(LastSortingColumn);
		// The view model is written only when the column or direction differs from what it holds.
		if (index != viewModel.TableSortingColumnIndex || CurrentSortDirection != viewModel.TableSortingMode)
		{
			viewModel.TableSortingColumnIndex = index;
			viewModel.TableSortingMode = CurrentSortDirection;
		}
	}

	private void OnColumnHeaderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a) =>
		DataGridExtension.OnColumnHeaderPropertyChanged(DataGrid, sender as DataGridColumnHeader, ViewModel, a);

	private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a) =>
		DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, a.Property);
}
