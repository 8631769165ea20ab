/*
 * Shows listing records in an Avalonia DataGrid. The constructor hooks the grid's events. Each
 * loaded row gets its background bound to the record's IsNew flag, and the row is stored back on
 * the record. A left press on a cell starts dragging the record's symbol, but the first left press
 * after a row context menu opens is swallowed instead. A right press on a cell opens a row menu. A
 * right press on a header, or on a grid whose columns are all hidden, opens the header popup.
 * Copying a row puts only the symbol name on the clipboard and plays a row animation. Sort changes
 * are written to the view model, and detaching saves table state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.VisualTree;
using TradeApp.Controls.DataGrid;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.Models.Tables.Notifications;
using static TradeApp.Core.ProgramCore;
using TradeApp.Controls.Tables.Notifications.Listings.Converters;

namespace TradeApp.Controls.Tables.Notifications.Listings;

internal sealed partial class ListingsTable : BaseTable
{
  /// <summary>
  /// Taken from DataContext on every change and set to null on detach once state is saved.
  /// </summary>
  private ListingsTableViewModel? ViewModel;
  /// <summary>
  /// Set when a row context menu is shown, then cleared by the next left press on a cell, which
  /// then skips starting a drag.
  /// </summary>
  private bool _isCopying;
  /// <summary>
  /// True while a copy animation runs, so a second copy does not start an overlapping animation.
  /// </summary>
  private bool _isCopied;
  private SymbolDragDropProcessor DragDropProcessor;

  public ListingsTable()
  {
    InitializeComponent();

    #region Assigns

    // The base DataGrid must be assigned before the subscriptions below, which attach to it.
    DataGrid = ListingsDataGrid;

    #endregion

    #region Init

    Type = TableType.Listings;
    DataGrid.Sorting += OnListingsDataGridSorting;
    DataGrid.LoadingRow += OnDataGridLoadingRow;
    DataGrid.CopyingRowClipboardContent += OnDataGridCopyingRowToClipboard;
    DataGrid.CellPointerPressed += OnDataGridCellPointerPressed;
    DataGrid.PointerPressed += CustomDataGridPointerPressed;

    #endregion

    DragDropProcessor = new SymbolDragDropProcessor(this);
  }

  public override void OnDataGridInitialized()
  {
    // ViewModel is null here if no ListingsTableViewModel DataContext has been set yet.
    ViewModel?.OnLoaded();
    DataGridExtension.SubscribeColumnsEvents(DataGrid, Column_CreateInstance, Column_OnPropertyChanged);
  }

  #region Overrides

  public override bool IsFiltered
  {
    // Reports no filtering, and the setter ignores assigned values.
    get => false;
    set { }
  }

  public override void Dispose()
  {
    if (DataGrid is not null)
    {
      DataGrid.Sorting -= OnListingsDataGridSorting;
      DataGrid.LoadingRow -= OnDataGridLoadingRow;
      DataGrid.CopyingRowClipboardContent -= OnDataGridCopyingRowToClipboard;
      DataGrid.CellPointerPressed -= OnDataGridCellPointerPressed;
      DataGridExtension.UnsubscribeColumnsEvents(DataGrid, Column_CreateInstance, Column_OnPropertyChanged);
    }

    // When ViewModel is null, Equals(null, this) is false, so the body never dereferences a null
    // view model.
    if (Equals(ViewModel?.OwnerControl, this))
    {
      ViewModel.UnlinkRecordsRow();
      ViewModel.OwnerControl = null;
    }

    base.Dispose();
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    if (ViewModel is not null)
    {
      ViewModel.OnAttachedToVisualTree();
      ColumnsVisibilityControl.DataContext = ViewModel.TableVisibilityViewModel;
    }

    base.OnAttachedToVisualTree(e);
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    // State is saved and the view model released only when no owner control holds it; while an
    // owner is set, the view model is kept for reattachment.
    if (ViewModel is not null && ViewModel.OwnerControl is null)
    {
      ViewModel.SaveTableState(this);
      ViewModel = null;
    }

    ColumnsVisibilityControl.ListBox.ItemsSource = null;
    base.OnDetachedFromVisualTree(e);
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    ViewModel = DataContext as ListingsTableViewModel;
    base.OnDataContextChanged(e);
  }

  #endregion

  #region EventHandlers

  private void OnDataGridLoadingRow(object? sender, DataGridRowEventArgs a)
  {
    if (a.Row.DataContext is not ListingRecord listingRecord)
    {
      return;
    }

    // One-way binding to IsNew on the record, so the row background follows later changes to that
    // flag through the converter.
    a.Row.Bind(BackgroundProperty, new ReflectionBinding("IsNew")
    {
      Mode = BindingMode.OneWay,
      Converter = new NewListingStatusConverter(),
      Source = listingRecord
    });

    // The copy handler uses this row reference to animate the copied row.
    listingRecord.Row = a.Row;
  }

  private void OnDataGridCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs a)
  {
    var point = a.PointerPressedEventArgs.GetCurrentPoint(ListingsDataGrid);
    if (point.Properties.IsLeftButtonPressed)
    {
      // Consumes the flag set by ShowRowContextMenu, so the press that follows a context menu does
      // not start a drag.
      if (_isCopying)
      {
        _isCopying = false;
        return;
      }

      if (a.Row.DataContext is not ListingRecord listingRecord)
      {
        return;
      }

      DragDropProcessor.StartDragging(listingRecord.Symbol);
    }
    else if (UserControlUtility.IsRightButtonClicked(point, a.PointerPressedEventArgs.KeyModifiers))
    {
      ShowRowContextMenu(point, a.Row.DataContext as ListingRecord);
    }
  }

  private void ShowRowContextMenu(PointerPoint point, ListingRecord? listing = null)
  {
    if (ListingsDataGrid.InputHitTest(point.Position) is not StyledElement styledElement)
    {
      return;
    }

    // Header presses are left to ShowGridContextPopup.
    if (styledElement.FindLogicalAncestorOfType<DataGridColumnHeader>() is not null)
    {
      return;
    }

    if (DataGrid.Columns.All(x => !x.IsVisible))
    {
      return;
    }

    var dataGrid = styledElement.FindLogicalAncestorOfType<Avalonia.Controls.DataGrid>();
    var dataGridCell = styledElement.FindLogicalAncestorOfType<DataGridCell>();
    if (dataGrid is null && dataGridCell is null)
    {
      return;
    }

    if (ViewModel is null)
    {
      return;
    }

    var contextMenu = GetContextMenu(listing);
    if (contextMenu is null)
    {
      return;
    }

    // Arms the skip of the next left-press drag.
    _isCopying = true;
    ProgramCore.ContextMenuManager.ShowContextMenu(contextMenu, this, point.Position);
  }

  private ContextMenuWindow? GetContextMenu(ListingRecord? listing = null)
  {
    ContextMenuItem? createGroup = null;
    // The group entry is added only when the symbol has a non-empty group name.
    if (listing is not null && !string.IsNullOrEmpty(listing.Symbol.GroupName))
    {
      createGroup = new ContextMenuItem
      {
        ItemText = { Text = ProgramCore.Localizer["OpenToAllExchanges"] },
        Command = ViewModel.CreateSymbolsGroupCommand,
        CommandParameter = listing
      };

    }

    // With a listing but no group name, the window is built with an empty item list; with no
    // listing, no menu is shown.
    if (listing is not null)
    {
      var items = new List<Avalonia.Controls.Control>();
      if (createGroup is not null)
      {
        items.Add(createGroup);
      }

      return new ContextMenuWindow(items, ViewModel)
      {
        WindowStartupLocation = WindowStartupLocation.Manual
      };
    }

    return null;
  }

  private async void OnDataGridCopyingRowToClipboard(object? sender, DataGridRowClipboardEventArgs a)
  {
    // Clearing first stops the grid from copying its own row text; the symbol name is written to
    // the clipboard directly instead.
    a.ClipboardRowContent.Clear();
    if (DataGrid.SelectedItem is null)
    {
      return;
    }

    var item = DataGrid.SelectedItem;
    if (item is not ListingRecord listing)
    {
      return;
    }

    var symbolName = listing.SymbolName;
    if (string.IsNullOrEmpty(symbolName))
    {
      return;
    }

    var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
    if (clipboard is not null)
    {
      // ConfigureAwait(true) resumes on the UI thread, which the flag and row animation below rely
      // on.
      await clipboard.SetTextAsync(symbolName).ConfigureAwait(true);
    }

    // A copy made while an animation runs still sets the text but skips the animation.
    if (_isCopied)
    {
      return;
    }

    _isCopied = true;
    await DataGridExtension.AnimateRowCopying(listing.Row).ConfigureAwait(true);
    _isCopied = false;
  }

  private void OnListingsDataGridSorting(object? sender, DataGridColumnEventArgs a)
  {
    if (ViewModel is not { } viewModel)
    {
      return;
    }

    // -1 means no sorted column; the view model is written only when the column or the direction
    // differs.
    int index = LastSortingColumn is null ? -1 : DataGrid.Columns.IndexOf(LastSortingColumn);
    if (index != viewModel.TableSortingColumnIndex || CurrentSortDirection != viewModel.TableSortingMode)
    {
      viewModel.TableSortingColumnIndex = index;
      viewModel.TableSortingMode = CurrentSortDirection;
    }
  }

  private void Column_CreateInstance(object? sender, AvaloniaPropertyChangedEventArgs e)
  {

  }

  private void Column_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
  {
    // Forwards column property changes to the shared extension together with the current view
    // model, which may be null.
    DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, e.Property);
  }

  private void CustomDataGridPointerPressed(object? sender, PointerPressedEventArgs args)
  {
    var point = args.GetCurrentPoint(DataGrid);
    if (UserControlUtility.IsRightButtonClicked(point, args.KeyModifiers))
    {
      ShowGridContextPopup(point);
    }
  }

  private void ShowGridContextPopup(PointerPoint point)
  {
    if (DataGrid.InputHitTest(point.Position) is not StyledElement styledElement)
    {
      return;
    }

    // The popup opens over a header, or anywhere when every column is hidden. For example, a right
    // click on a cell with one visible column returns here.
    if (styledElement.FindLogicalAncestorOfType<DataGridColumnHeader>() is null &&
        !DataGrid.Columns.All(x => !x.IsVisible))
    {
      return;
    }

    // A 1×1 rectangle at the pointer anchors the popup at the click point.
    HeaderContextPopup.PlacementRect = new Avalonia.Rect(point.Position.X, point.Position.Y, 1, 1);
    HeaderContextPopup.Open();
  }

  #endregion
}
