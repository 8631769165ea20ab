/*
 * Code-behind for a financial-results data grid. The constructor binds the grid to the base table
 * and hooks its sorting and row-copy events. Dispose unhooks those events and the column events
 * that OnDataGridInitialized subscribes. The sort column and direction are kept in the view model
 * as an index and a mode: OnSortingChanged writes them there, and OnDataContextChanged reapplies
 * them when a view model arrives. Right-clicking a column header, or anywhere while every column
 * is hidden, opens a context popup. Copying a row puts only its asset name on the clipboard and
 * plays a row animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults;

internal sealed partial class FinResultsTable : BaseTable
{
	/// <summary>
	/// Set while the copy animation runs, so a copy during it still sets the clipboard text but
	/// starts no second animation.
	/// </summary>
	private bool _isCopying;

	/// <summary>
	/// Every DateFilterType value, in declaration order, as a list that can be bound.
	/// </summary>
	public static List<DateFilterType> DateFilterTypeSource { get; } = [.. Enum.GetValues<DateFilterType>()];

	public FinResultsTable()
	{
		InitializeComponent();
		DataGrid = AssetDataGrid;
		Type = TableType.FinResults;
		DataGrid.Sorting += OnSortingChanged;
		DataGrid.CopyingRowClipboardContent += OnDatagridCopyingRowClipboardContent;
		// Starts empty; UpdateColumnsVisibilityControl fills it from the table's view model once
		// one is present.
		TableVisibilityViewModel model = new();
		ColumnsVisibilityControl.DataContext = model;
	}

	public FinResultsTableViewModel? ViewModel => DataContext as FinResultsTableViewModel;

	public override bool IsFiltered
	{
		// A missing view model reads as not filtered; the setter stores nothing and only passes
		// the value to UpdateFilterable.
		get => ViewModel?.IsFiltered == true;
		set => UpdateFilterable(DataGrid, value);
	}

	public override void OnDataGridInitialized()
	{
		ViewModel?.OnLoaded();
		DataGridExtension.SubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
	}
	
	public override void Dispose()
	{
		if (DataGrid is not null)
		{
			DataGrid.Sorting -= OnSortingChanged;
			DataGrid.CopyingRowClipboardContent -= OnDatagridCopyingRowClipboardContent;
			DataGridExtension.UnsubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
		}

		var viewModel = ViewModel;

		if (viewModel is not null)
		{
			viewModel.DetachFromVisualTree();

			// Only widget view models are disposed here; others are just detached.
			if (viewModel.IsWidget)
			{
				viewModel.Dispose();
			}
		}

		base.Dispose();
	}

	internal void UpdateColumnsVisibilityControl()
	{
		if (ColumnsVisibilityControl.DataContext is TableVisibilityViewModel model && ViewModel is not null)
		{
			model.Initialize(ViewModel);
		}
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Flags the header of the seventh column (index 6) for negative filter values, so the grid
		// needs at least seven columns.
		DataGridColumnExtension.GetColumnHeader(DataGrid.Columns[6]).SetIsNegativeFilterValue(true);
		base.OnAttachedToVisualTree(e);
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		ColumnsVisibilityControl.ListBox.ItemsSource = null;
		base.OnDetachedFromVisualTree(e);
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		var viewModel = ViewModel;

		if (viewModel is not null)
		{
			// An index of -1 means no sorted column; for example, a stored index of 2 restores
			// sorting on the third column.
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
		var point = a.GetCurrentPoint(AssetDataGrid);

		if (UserControlUtility.IsRightButtonClicked(point, a.KeyModifiers)
			&& AssetDataGrid.InputHitTest(point.Position) is StyledElement element)
		{
			// A hit on the header or on a child of the header counts as a header click.
			if (element.Parent is DataGridColumnHeader || element.Parent?.Parent is DataGridColumnHeader
				|| DataGrid.Columns.All(x => !x.IsVisible))
			{
				// A 1×1 rectangle at the pointer places the popup at the click point.
				ContextPopup.PlacementRect = new Rect(point.Position.X, point.Position.Y, 1d, 1d);
				ContextPopup.Open();
			}
		}
	}

	private void OnDataGridRowHandler(object? sender, DataGridRowEventArgs a)
	{
		if (a.Row.DataContext is FinancialResultRecord item)
		{
			// The record keeps its row so that copying can animate it.
			item.Row = a.Row;
			item.RowID = a.Row.Index;
		}
	}

	private void OnSortingChanged(object? sender, DataGridColumnEventArgs a)
	{
		var viewModel = ViewModel;

		if (viewModel is not null)
		{
			var index = LastSortingColumn is null ? -1 : DataGrid.Columns.IndexOf(LastSortingColumn);

			// Writes only when the index or direction differs from what is stored.
			if (index != viewModel.TableSortingColumnIndex || CurrentSortDirection != viewModel.TableSortingMode)
			{
				viewModel.TableSortingColumnIndex = index;
				viewModel.TableSortingMode = CurrentSortDirection;
			}
		}
	}

	private async void OnDatagridCopyingRowClipboardContent(object? sender, DataGridRowClipboardEventArgs e)
	{
		// Clears the grid's default row text before the selection is checked, so a copy with no
		// matching record sets nothing.
		e.ClipboardRowContent.Clear();

		if (DataGrid.SelectedItem is null)
		{
			return;
		}

		// Only records whose asset name is neither null nor empty are copied.
		if (DataGrid.SelectedItem is FinancialResultRecord { AssetName: { } assetName and not "" } item)
		{
			var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

			if (clipboard is not null)
			{
				// ConfigureAwait(true) resumes on the UI thread, where the flag and the animation
				// run.
				await clipboard.SetTextAsync(assetName).ConfigureAwait(true);
			}

			if (!_isCopying)
			{
				_isCopying = true;
				await DataGridExtension.AnimateRowCopying(item.Row).ConfigureAwait(true);
				_isCopying = false;
			}
		}
	}

	private void OnColumnHeaderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a)
	{
		DataGridExtension.OnColumnHeaderPropertyChanged(DataGrid, sender as DataGridColumnHeader, ViewModel, a);

		if (a.Property == DataGridColumnHeaderExtension.ColumnFilterTextProperty)
		{
			// Filter text edits also refresh the panel's filtered state, after the shared handler
			// runs.
			ViewModel?.PanelViewModel?.UpdateFilteredState();
		}
	}

	/// <summary>
	/// The column and the property that changed go to the shared extension handler.
	/// </summary>
	private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a) =>
		DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, a.Property);
}
