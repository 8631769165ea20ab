/*
 * Shows executed price alerts in an Avalonia DataGrid and wires the grid's rows, pointer input,
 * clipboard copying and column events to an ExecutedAlertsTableViewModel taken from DataContext.
 * The constructor subscribes the row-linking and copy handlers, and Dispose removes them together
 * with the column subscriptions made in OnDataGridInitialized. Loaded rows are stored on their
 * records, so a later copy can animate the row of the selected record. A right click opens either
 * the header popup or a context menu built from the view model's commands. A left click on a cell
 * starts dragging the row's symbol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using TradeApp.Models.Tables.Notifications;
using TradeApp.ViewModels.Tables.Notifications;
using DataGridExt = TradeApp.Controls.DataGrid.DataGridExtension;

namespace TradeApp.Controls.Tables.Notifications.Alerts;

/// <summary>
/// Таблица выполненных ценовых оповещений
/// </summary>
internal sealed partial class ExecutedAlertsTable : BaseTable
{
    /// <summary>
    /// Признак, показывающий, что открылось контекстное меню таблицы
    /// </summary>
    private bool _headerContextMenuOpen;

    /// <summary>
    /// Драг-н-дроп
    /// </summary>
    private readonly SymbolDragDropProcessor _dragDropProcessor;

    /// <summary>
    /// Флаг, указывающий, что в данный момент выполняется анимация копирования строки в буфер обмена
    /// </summary>
    private bool _isRowsAnimationProcessing;

    /// <summary>
    /// ViewModel списка ценовых оповещений
    /// </summary>
    private ExecutedAlertsTableViewModel? _viewModel;

    /// <summary>
    /// Конструктор
    /// </summary>
    public ExecutedAlertsTable()
    {
        // The named grid is read on the next line, so the generated controls must be created
        // first.
        InitializeComponent();

        DataGrid = ExecutedAlertsDataGrid;

        Type = Core.Enums.TableType.Alerts;

        // Each loaded row is stored on its record; the copy handler later animates that stored
        // row.
        DataGrid.LoadingRow += OnDataGridRowLoadingLinkRow;
        DataGrid.CopyingRowClipboardContent += OnDataGridCopyingRowClipboardContent;
        _dragDropProcessor = new SymbolDragDropProcessor(this);
    }

    /// <summary>
    /// Признак: таблица полностью отфильтрована
    /// </summary>
    public override bool IsFiltered
    {
        // Always reports false, and the setter discards any assigned value.
        get => false;
        set { }
    }

    /// <summary>
    /// ViewModel ценовых предупреждений
    /// </summary>
    private ExecutedAlertsTableViewModel? ViewModel
    {
        get => _viewModel;
        set => _viewModel = value;
    }

    /// <summary>
    /// Вызывается для инициализации компонентов таблицы, после инициализации DataGrid
    /// </summary>
    public override void OnDataGridInitialized()
    {
        // If no view model is set yet, only the column events are subscribed here.
        ViewModel?.OnLoaded();

        DataGridExt.SubscribeColumnsEvents(
            DataGrid,
            OnDataGridColumnWidthChanged,
            OnDataGridColumnPropertyChanged);
    }

    /// <summary>
    /// Освобождает управляемые ресурсы
    /// </summary>
    public override void Dispose()
    {
        // Handlers are detached from the same grid they were attached to; if the grid is null,
        // this step is skipped.
        if (DataGrid != null)
        {
            DataGrid.LoadingRow -= OnDataGridRowLoadingLinkRow;
            DataGrid.CopyingRowClipboardContent -= OnDataGridCopyingRowClipboardContent;

            DataGridExt.UnsubscribeColumnsEvents(
                DataGrid,
                OnDataGridColumnWidthChanged,
                OnDataGridColumnPropertyChanged);
        }

        // Only the table that owns the view model unlinks the rows and releases ownership, so a
        // non-owning table leaves the shared view model unchanged.
        if (Equals(ViewModel?.OwnerControl, this))
        {
            ViewModel!.UnlinkRecordsRow();
            ViewModel.OwnerControl = null;
        }

        base.Dispose();
    }

    /// <inheritdoc />
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // State is saved only while no control owns the view model, and the reference is then
        // dropped. OnDataContextChanged sets it again when a new context arrives.
        if (_viewModel != null && _viewModel.OwnerControl == null)
        {
            _viewModel.SaveTableState(this);
            _viewModel = null;
        }

        // Detaches the column list from its source while the table is out of the visual tree.
        ColumnsVisibilityControl.ListBox.ItemsSource = null;

        base.OnDetachedFromVisualTree(e);
    }

    /// <inheritdoc />
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.OnAttachedToVisualTree();

            // Points the column visibility control at the view model's visibility model each time
            // the table is attached.
            ColumnsVisibilityControl.DataContext = _viewModel.TableVisibilityViewModel;
        }

        base.OnAttachedToVisualTree(e);
    }

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        // Any DataContext of another type leaves the view model null, which disables the context
        // menu and the view-model calls.
        _viewModel = DataContext as ExecutedAlertsTableViewModel;
        base.OnDataContextChanged(e);
    }

    /// <summary>
    /// Обработчик нажатия кнопки мыши
    /// </summary>
    private void OnExchangeDataGridPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs a)
    {
        global::Avalonia.Input.PointerPoint point = a.GetCurrentPoint(ExecutedAlertsDataGrid);

        // This path passes no record, so the menu can offer only the clear-all item.
        if (Core.Utils.UserControlUtility.IsRightButtonClicked(point, a.KeyModifiers))
            ShowDataGridContextMenu(point);
    }

    /// <summary>
    /// Обработчик нажатия кнопки мыши по ячейке
    /// </summary>
    private void OnDataGridCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs a)
    {
        global::Avalonia.Input.PointerPoint point = a.PointerPressedEventArgs.GetCurrentPoint(ExecutedAlertsDataGrid);

        // ЛКМ - драг-н-дроп
        if (point.Properties.IsLeftButtonPressed)
        {
            // Set when a context menu opens, this flag makes the next left press only clear it, so
            // that press starts no drag.
            if (_headerContextMenuOpen)
            {
                _headerContextMenuOpen = false;
                return;
            }

            BaseLevelAlertRecord? alert = a.Row.DataContext as BaseLevelAlertRecord;
            // A row without a BaseLevelAlertRecord passes a null symbol to the drag processor.
            _dragDropProcessor.StartDragging(alert?.Symbol);

            return;
        }

        // ПКМ
        if (Core.Utils.UserControlUtility.IsRightButtonClicked(point, a.PointerPressedEventArgs.KeyModifiers))
            ShowDataGridContextMenu(point, a.Row.DataContext as BaseLevelAlertRecord);
    }

    /// <summary>
    /// Вызывается перед тем, как построить представления сток в таблице
    /// </summary>
    /// <param name="a">Объект, вызывающий событие</param>
    /// <param name="b">Параметры события</param>
    private void OnDataGridRowLoading(object? a, DataGridRowEventArgs b)
    {
        ExecutedAlertRecord? alert = b.Row.DataContext as ExecutedAlertRecord;
        if (alert != null)
        {
            // Binds the row background one-way to the record's IsNew value through the status
            // converter, with the record as the source.
            b.Row.Bind(
                BackgroundProperty,
                new global::Avalonia.Data.ReflectionBinding(nameof(alert.IsNew))
                {
                    Mode = Avalonia.Data.BindingMode.OneWay,
                    Converter = new Converters.ExecutedAlertStatusConverter(),
                    Source = alert
                }
            );
        }
    }

    /// <summary>
    /// Связывает запись с загружаемой строкой таблицы
    /// </summary>
    /// <param name="sender">Объект, вызывающий событие</param>
    /// <param name="a">Параметры события</param>
    private void OnDataGridRowLoadingLinkRow(object? sender, DataGridRowEventArgs a)
    {
        ExecutedAlertRecord? alert = a.Row.DataContext as ExecutedAlertRecord;
        // The record keeps the last row loaded for it; rows with other data contexts are ignored.
        if (alert != null)
            alert.Row = a.Row;
    }

    /// <summary>
    /// Показывает контекстное меню таблицы
    /// </summary>
    private void ShowDataGridContextMenu(
        global::Avalonia.Input.PointerPoint point,
        BaseLevelAlertRecord? record = null)
    {
        // If nothing, or something that is not a StyledElement, lies under the pointer, no menu is
        // shown.
        StyledElement? hitTest = ExecutedAlertsDataGrid.InputHitTest(point.Position) as StyledElement;
        if (hitTest == null)
            return;

        DataGridColumnHeader? header = hitTest.FindLogicalAncestorOfType<DataGridColumnHeader>();
        // A click on a header, or anywhere when every column is hidden, opens the header popup at
        // a 1×1 rectangle under the pointer.
        if (header != null || DataGrid.Columns.All(x => !x.IsVisible))
        {
            HeaderContextPopup.PlacementRect = new global::Avalonia.Rect(point.Position.X, point.Position.Y, 1, 1);
            HeaderContextPopup.Open();
        }
        else
        {
            // Является ли источник события ячейкой таблицы?
            global::Avalonia.Controls.DataGrid? d = hitTest.FindLogicalAncestorOfType<global::Avalonia.Controls.DataGrid>();
            DataGridCell? c = hitTest.FindLogicalAncestorOfType<DataGridCell>();

            // The menu is offered only when the hit element lies inside the grid or a cell.
            if (d != null || c != null)
            {
                if (ViewModel == null)
                    return;

                ContextMenuWindow? menu = CreateContextMenu(record);
                if (menu != null)
                {
                    // Set only when a menu was actually created; the next left press consumes it.
                    _headerContextMenuOpen = true;
                    Core.ProgramCore.ContextMenuManager.ShowContextMenu(menu, this, point.Position);
                }
            }
        }
    }

    /// <summary>
    /// Формирует контекстное меню
    /// </summary>
    private ContextMenuWindow? CreateContextMenu(BaseLevelAlertRecord? record = null)
    {
        // Пункт очистки всех оповещений
        ContextMenuItem? clearAll = null;

        // Clear-all appears only when the view model reports records; a null view model yields no
        // item.
        if (ViewModel?.HasRecords == true)
        {
            clearAll = new ContextMenuItem
            {
                ItemText =
                {
                    Text = Core.ProgramCore.Localizer["ClearAll"]
                },
                Command = ViewModel.ClearAlertsCommand,
            };
        }

        // Пункт открытия символа на всех биржах
        ContextMenuItem? createSymbolsGroup = null;

        // The caller has already checked that ViewModel is not null, which is why the
        // null-forgiving access below holds. The group item needs a record whose symbol has a
        // non-empty GroupName.
        if (record != null && record.Symbol != null && !string.IsNullOrEmpty(record.Symbol.GroupName))
        {
            createSymbolsGroup = new ContextMenuItem
            {
                ItemText =
                {
                    Text = Core.ProgramCore.Localizer["OpenToAllExchanges"]
                },
                Command = ViewModel!.CreateSymbolsGroupCommand,
                CommandParameter = record,
            };
        }

        // Есть ли необходимость в показе контекстного меню вообще?
        if (clearAll != null || createSymbolsGroup != null)
        {
            List<ContextMenuItem> items = new();

            if (clearAll != null)
                items.Add(clearAll);

            if (createSymbolsGroup != null)
                items.Add(createSymbolsGroup);

            // Manual placement lets ContextMenuManager position the window at the pointer.
            ContextMenuWindow result = new(items)
            {
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            // The clear-all command receives the menu window itself, so its parameter can only be
            // set once the window exists. For example, a right click on a grouped symbol while
            // records exist gives two items, with clear-all first.
            if (clearAll != null)
                clearAll.CommandParameter = result;

            return result;
        }

        // No applicable item means no window; the caller then shows nothing and leaves the flag
        // unset.
        return null;
    }

    /// <summary>
    /// Обрабатывает событие копирования выбранной строки таблицы в буфер обмена
    /// </summary>
    private async void OnDataGridCopyingRowClipboardContent(
        object? sender,
        DataGridRowClipboardEventArgs a)
    {
        // The grid's own row text is discarded, so the copied text is only the symbol name set
        // below.
        a.ClipboardRowContent.Clear();

        if (DataGrid.SelectedItem != null)
        {
            ExecutedAlertRecord? record = DataGrid.SelectedItem as ExecutedAlertRecord;
            string? name = record?.SymbolName;

            // A null record or an empty name copies nothing and skips the animation.
            if (!string.IsNullOrEmpty(name))
            {
                var clipboard = global::Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                    await clipboard.SetTextAsync(name).ConfigureAwait(true);

                // A copy made while an animation runs still sets the clipboard but starts no
                // second animation. ConfigureAwait(true) resumes on the captured context, so the
                // flag is reset there.
                if (!_isRowsAnimationProcessing)
                {
                    _isRowsAnimationProcessing = true;
                    // If no row has been linked to the record, a null row is passed to the
                    // animation.
                    await DataGridExt.AnimateRowCopying(record?.Row).ConfigureAwait(true);
                    _isRowsAnimationProcessing = false;
                }
            }
        }
    }

    /// <summary>
    /// Вызывается при завершении изменения размера столбца или переупорядочения столбцов
    /// </summary>
    private void OnDataGridColumnWidthChanged(
        object? sender,
        global::Avalonia.AvaloniaPropertyChangedEventArgs a)
    {
    }

    /// <summary>
    /// Вызывается при изменении свойства столбца
    /// </summary>
    /// <param name="sender">Объект, который создал событие</param>
    /// <param name="a">Информация, связанная с содержимым события</param>
    private void OnDataGridColumnPropertyChanged(
        object? sender,
        global::Avalonia.AvaloniaPropertyChangedEventArgs a)
    {
        // A sender that is not a DataGridColumn is forwarded as null, along with the current view
        // model and the changed property.
        DataGridExt.OnColumnPropertyChangedd(
            sender as DataGridColumn,
            ViewModel,
            a.Property);
    }
}
