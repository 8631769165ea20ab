/*
 * Keeps a table's column settings in a list sorted by VisualOrder, where their visibility can be
 * shown and switched; Initialize must run first, as Source and TableViewModel stay unset until
 * then.
 */
using System.Linq;
using Avalonia.Collections;
using ReactiveUI;
using TradeApp.Core.Interfaces;
using TradeApp.Models;

namespace TradeApp.ViewModels.Tables;

internal sealed class TableVisibilityViewModel : ViewModelBase
{
    private AvaloniaList<TableColumnInfo> _source;
    private ITableViewModel _tableViewModel;

    #region PublicProperties
    public AvaloniaList<TableColumnInfo> Source
    {
        get => _source;
        set => this.RaiseAndSetIfChanged(ref _source, value);
    }

    internal ITableViewModel TableViewModel { get => _tableViewModel; private set => _tableViewModel = value; }

    #endregion

    internal void Initialize(ITableViewModel tableViewModel)
    {
        TableViewModel = tableViewModel;
        // The list is a new snapshot of ColumnsInfo, so columns added later do not appear, but its
        // items are the same TableColumnInfo objects the table uses.
        Source = new AvaloniaList<TableColumnInfo>(
            tableViewModel.ColumnsInfo.Values.OrderBy(x => x.VisualOrder));
    }


    /// <summary>
    /// Наверное только для тестов
    /// </summary>
    internal void SetAllVisible()
    {
        // Does nothing if Initialize has not run yet.
        if (Source == null) return;
        foreach (var item in Source)
        {
            item.IsVisible = true;
        }
    }


    /// <summary>
    /// Наверное только для тестов
    /// </summary>
    internal void SetAllInvisible()
    {
        if (Source == null) return;
        foreach (var item in Source)
        {
            item.IsVisible = false;
        }
    }
}
