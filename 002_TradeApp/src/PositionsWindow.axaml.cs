/*
 * Avalonia control that shows the positions table with a header panel. When a
 * PositionsTableViewModel is set as DataContext, the control hands it the table and binds a new
 * header panel view model. Detaching from the visual tree disposes the control, which releases the
 * header panel view model and unlinks the table view model only if this control still owns it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using TradeApp.Controls.Tables;
using TradeApp.Controls.Tables.TradingTables.Positions;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp;

/// <summary> Окно с таблицей позиций </summary>
internal sealed partial class PositionsWindow : UserControl, IWindow, IDisposable
{
    /// <summary> Контрол таблица с данными </summary>
    public PositionsTable TableControl => PositionsTable;

    /// <summary> Тип горячих клавиш </summary>
    public HotkeyType HotkeyType => HotkeyType.PositionsTable;

    /// <summary> ViewModel таблицы позиций </summary>
    [SuppressMessage("CodeQuality", "IDE0052:Удалить непрочитанные закрытые члены", Justification = "That is right")]
    private PositionsTableViewModel ViewModel { get; set; }

    /// <summary> Конструктор окна </summary>
    public PositionsWindow()
    {
        InitializeComponent();
    }

    /// <summary> Освобождение ресурсов </summary>
    public void Dispose()
    {
        // Only the owning control disposes the header panel view model and unlinks and clears the
        // table view model, so another control's view model is left intact.
        if (ViewModel is not null)
            if (Equals(ViewModel?.OwnerControl, this))
            {
                (HeaderPanel.DataContext as PositionsHeaderPanelViewModel)?.Dispose();

                ViewModel.UnlinkRecordsRow();
                ViewModel.OwnerControl = null;
                ViewModel = null;
            }

        // The table is disposed even when no view model was set or another control owns it.
        PositionsTable.Dispose();
        GC.SuppressFinalize(this);
    }

    ///<inheritdoc/>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    ///<inheritdoc/>
    protected override void OnDataContextChanged(EventArgs e)
    {
        // A null DataContext or one of another type leaves ViewModel null and skips all setup.
        ViewModel = DataContext as PositionsTableViewModel;
        if (ViewModel is { } viewModel)
        {
            // The table is handed to the view model before column visibility and filtering are
            // refreshed from it.
            viewModel.InitializeTable(PositionsTable);
            PositionsTable.UpdateColumnsVisibilityControl();
            BaseTable.UpdateFilterable(PositionsTable.DataGrid, PositionsTable.IsFiltered);
            // This panel view model is the one that Dispose later releases through
            // HeaderPanel.DataContext.
            viewModel.PanelViewModel = new PositionsHeaderPanelViewModel(viewModel);
            HeaderPanel.DataContext = viewModel.PanelViewModel;
        }

        base.OnDataContextChanged(e);
    }
}
