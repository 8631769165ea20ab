/*
 * Code-behind for a deals table that connects a data grid to a DealsTableViewModel. The
 * constructor subscribes to the grid's sorting, row-loading and copy events, and Dispose removes
 * those handlers. Dispose also tears down the view model when it is a widget. Sort state moves
 * both ways: OnTableSorting writes the sorted column index and direction into the view model, and
 * OnDataContextChanged reads them back to restore sorting for a new view model. Right-clicks on
 * headers open a context popup, left presses on cells start a symbol drag, and copying puts the
 * selected deal's symbol name on the clipboard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.TradingTables.Deals.Comparers;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.TradingTables;
using Avalonia.Input.Platform;

namespace TradeApp.Controls.Tables.TradingTables.Deals;

internal sealed partial class DealsTable : BaseTable
{
	/// <summary>
	/// Prevents copy-highlight animations from overlapping when copying is repeated quickly, while
	/// the clipboard text is still set on every copy.
	/// </summary>
	private bool IsCopyingAnimationInProgress;
	public override bool IsFiltered
	{
		get => ViewModel?.IsFiltered ?? false;
		// The setter does not store the value and hands it to UpdateFilterable instead. The getter
		// reports false when there is no view model.
		set => UpdateFilterable(DataGrid, value);
	}

	public DealsTable()
	{
		InitializeComponent();
		// Assigned before the subscriptions below, because they go through the DataGrid property.
		DataGrid = DealsDataGrid;
		Type = TableType.Deals;

		DataGrid.Sorting += OnTableSorting;
		DataGrid.LoadingRow += OnRowLoad;
		DataGrid.CopyingRowClipboardContent += OnDataGridCellCopying;
		var tableVisibilityViewModel = new TableVisibilityViewModel();
		ColumnsVisibilityControl.DataContext = tableVisibilityViewModel;
		_symbolDragDropProcessor = new SymbolDragDropProcessor(this);
	}
	public TradeApp.ViewModels.Tables.TradingTables.DealsTableViewModel? ViewModel => DataContext as TradeApp.ViewModels.Tables.TradingTables.DealsTableViewModel;

	public override void OnDataGridInitialized()
	{
		ViewModel?.OnLoaded();
		DataGridExtension.SubscribeColumnsEvents(DataGrid, OnColumnHeaderChanged, OnColumnPropertyChanged);
	}

	public override void Dispose()
	{
		if (DataGrid is not null)
		{
			DataGrid.Sorting -= OnTableSorting;
			DataGrid.LoadingRow -= OnRowLoad;
			DataGrid.CopyingRowClipboardContent -= OnDataGridCellCopying;
			DataGridExtension.UnsubscribeColumnsEvents(DataGrid, OnColumnHeaderChanged, OnColumnPropertyChanged);
		}
		if (ViewModel is { } vm)
		{
			vm.DetachFromVisualTree();
			// Only widget view models are unlinked and disposed here; other view models are only
			// detached from the visual tree.
			if (vm.IsWidget)
			{
				ViewModel.UnlinkRecordsRow();
				ViewModel.Dispose();
			}
		}
		base.Dispose();
	}

	internal void UpdateColumnsVisibilityControl()
	{
		if (ColumnsVisibilityControl.DataContext is TableVisibilityViewModel vm && ViewModel is not null)
		{
			vm.Initialize(ViewModel);
		}
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Marks the header of the column at index 10 as a negative filter value, so the grid needs
		// at least eleven columns or this indexing throws.
		DataGridColumnHeaderExtension.SetIsNegativeFilterValue(DataGridColumnExtension.GetColumnHeader(DataGrid.Columns[10]), true);
		base.OnAttachedToVisualTree(e);
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		ColumnsVisibilityControl.ListBox.ItemsSource = null;
		base.OnDetachedFromVisualTree(e);
	}

	void OnMouseButtonClicked(object? sender, PointerPressedEventArgs pointerEventArgs)
	{
		var point = pointerEventArgs.GetCurrentPoint(DealsDataGrid);
		if (UserControlUtility.IsRightButtonClicked(point, pointerEventArgs.KeyModifiers)
			&& point.Position is { } position
			&& DealsDataGrid.InputHitTest(position) is StyledElement stElement)
		{
			// Opens the popup when the hit element or its parent is a column header, or when every
			// column is hidden and no header exists to click.
			if (stElement.Parent is DataGridColumnHeader
				|| stElement.Parent?.Parent is DataGridColumnHeader
				|| DataGrid.Columns.All(static x => !x.IsVisible))
			{
				// A 1×1 rectangle at the pointer anchors the popup at the click position.
				ContextPopup.PlacementRect = new Rect(position.X, position.Y, 1, 1);
				ContextPopup.Open();
			}
		}
	}

	internal void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
	{
		if (!e.PointerPressedEventArgs.GetCurrentPoint(DealsDataGrid).Properties.IsLeftButtonPressed)
			return;
		// If the row holds no DealRecord, a null symbol is still passed to StartDragging.
		var record = e.Row.DataContext as DealRecord;
		var symbol = record?.Symbol;
		_symbolDragDropProcessor.StartDragging(symbol);
	}

	private SymbolDragDropProcessor _symbolDragDropProcessor = null!;
	protected override void OnDataContextChanged(EventArgs e)
	{
		if (ViewModel is { } vm)
		{
			// An index of -1 means no sorted column. Any other index selects a column from the
			// grid's Columns.
			LastSortingColumn = vm.TableSortingColumnIndex == -1 ? null : DealsDataGrid.Columns[vm.TableSortingColumnIndex];
			CurrentSortDirection = vm.TableSortingMode;
			RestoreSorting();
		}
		UpdateColumnsVisibilityControl();
		base.OnDataContextChanged(e);
	}

	private void OnRowIdLoad(object? sender, DataGridRowEventArgs e)
	{
		if (e.Row.DataContext is DealRecord record)
			record.RowID = e.Row.Index;
	}
	private void OnTableSorting(object? sender, DataGridColumnEventArgs e)
	{
		if (ViewModel is { } vm)
		{
			// Uses -1 for no sorted column, matching what OnDataContextChanged reads back. The
			// view model is written only when the index or direction actually changed.
			var index = LastSortingColumn is { } column ? DataGrid.Columns.IndexOf(column) : - 1;
			if (index != vm.TableSortingColumnIndex || CurrentSortDirection != vm.TableSortingMode)
			{
				vm.TableSortingColumnIndex = index;
				vm.TableSortingMode = CurrentSortDirection;
			}
		}
	}
	private static void OnRowLoad(object? sender, DataGridRowEventArgs e)
	{
		// Keeps the row on the record so the copy handler can animate that row.
		if (e.Row.DataContext is DealRecord record)
			record.Row = e.Row;
	}
	private async void OnDataGridCellCopying(object? sender, DataGridRowClipboardEventArgs e)
	{
		// Clears the grid's own row text, so the copy produces only the symbol name set below.
		e.ClipboardRowContent.Clear();
		if (DataGrid.SelectedItem is not { } obj)
			return;

		if (obj is DealRecord record && !string.IsNullOrEmpty(record.SymbolName))
		{
			var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
			if (clipboard is not null)
				await clipboard.SetTextAsync(record.SymbolName).ConfigureAwait(true);
			if (!IsCopyingAnimationInProgress)
			{
				IsCopyingAnimationInProgress = true;
				await DataGridExtension.AnimateRowCopying(record.Row).ConfigureAwait(true);
				IsCopyingAnimationInProgress = false;
			}
		}
	}
	private void OnColumnHeaderChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		DataGridExtension.OnColumnHeaderPropertyChanged(DataGrid, sender as DataGridColumnHeader, ViewModel, e);
		// A change to filter text also refreshes the panel's filtered state.
		if (e.Property == DataGridColumnHeaderExtension.ColumnFilterTextProperty)
			ViewModel?.PanelViewModel?.UpdateFilteredState();
	}
	private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, e.Property);
	}
}
