/*
 * Extension methods and attached properties that store per-header filter state on DataGrid column
 * headers: the header's column, free text, a numeric comparison type, a minimum value and a
 * negative-values flag. Setting the negative flag also pushes the minimum down to
 * decimal.MinValue. ApplyTextFilter rebuilds the grid filter through
 * DataGridExtension.CreateFilter. GetColumnIndex maps a header back to the position of its column
 * through the Column property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.DataGrid;

internal static class DataGridColumnHeaderExtension
{
    #region Static fields
    /// <summary>
    /// Same member name that DataGridColumnExtension.GetColumnHeader reads by reflection to reach a
    /// column's header.
    /// </summary>
    public const string ColumnHeaderPropertyReflectionName = "HeaderCell";
    /// <summary>
    /// Links a header back to its column; GetColumnIndex gives -1 when this is unset.
    /// </summary>
    public static readonly AttachedProperty<DataGridColumn> ColumnProperty = AvaloniaProperty
        .RegisterAttached<DataGridColumnHeader, DataGridColumnHeader, DataGridColumn>(
            "Column");
    public static readonly AttachedProperty<string> ColumnFilterTextProperty = AvaloniaProperty
        .RegisterAttached<DataGridColumnHeader, DataGridColumnHeader, string>(
            "ColumnFilterText");
    /// <summary>
    /// Numeric comparison starts as Equal until a value is set.
    /// </summary>
    public static readonly AttachedProperty<DataGridColumnNumericFilterType> ColumnNumberFilterTypeProperty = AvaloniaProperty
        .RegisterAttached<DataGridColumnHeader, DataGridColumnHeader, DataGridColumnNumericFilterType>(
            "ColumnNumberFilterType", DataGridColumnNumericFilterType.Equal);
    public static readonly AttachedProperty<decimal> MinFilterValueProperty = AvaloniaProperty
        .RegisterAttached<DataGridColumnHeader, DataGridColumnHeader, decimal>(
            "MinFilterValue");
    /// <summary>
    /// When this flag is set to true, its setter lowers MinFilterValue to decimal.MinValue.
    /// </summary>
    public static readonly AttachedProperty<bool> IsNegativeFilterValueProperty = AvaloniaProperty
        .RegisterAttached<DataGridColumnHeader, DataGridColumnHeader, bool>(
            "IsNegativeFilterValue");
    #endregion Static fields

    #region Column property

    public static DataGridColumn GetColumn(this DataGridColumnHeader obj)
    {
        return obj.GetValue(ColumnProperty);
    }
    public static void SetColumn(this DataGridColumnHeader obj, DataGridColumn value)
    {
        obj.SetValue(ColumnProperty, value);
    }

    #endregion Column property

    #region ColumnFilterText property

    public static string GetColumnFilterText(this DataGridColumnHeader obj)
    {
        return obj.GetValue(ColumnFilterTextProperty);
    }
    public static void SetColumnFilterText(DataGridColumnHeader obj, string value)
    {
        obj.SetValue(ColumnFilterTextProperty, value);
    }

    #endregion ColumFilterText property

    #region MinFilterValue property

    public static decimal GetMinFilterValue(DataGridColumnHeader obj)
    {
        return obj.GetValue(MinFilterValueProperty);
    }
    public static void SetMinFilterValue(DataGridColumnHeader obj, decimal value)
    {
        obj.SetValue(MinFilterValueProperty, value);
    }


    public static bool GetIsNegativeFilterValue(DataGridColumnHeader obj)
    {
        return obj.GetValue(IsNegativeFilterValueProperty);
    }
    /// <summary>
    /// A null header is ignored. Turning the flag on first drops the minimum to decimal.MinValue,
    /// so that no decimal can fall below it. For example, a minimum of 0 becomes decimal.MinValue.
    /// Turning the flag off leaves the minimum where it was.
    /// </summary>
    public static void SetIsNegativeFilterValue(this DataGridColumnHeader obj, bool value)
    {
        if(obj == null)
            return;

        if (value == true)
            SetMinFilterValue(obj, decimal.MinValue);

        obj.SetValue(IsNegativeFilterValueProperty, value);
    }

    #endregion MinFilterValue property

    #region ColumnNumberFilterType
    public static DataGridColumnNumericFilterType GetColumnNumberFilterType(this DataGridColumnHeader obj)
    {
        return obj.GetValue(ColumnNumberFilterTypeProperty);
    }
    public static void SetColumnNumberFilterType(DataGridColumnHeader obj, DataGridColumnNumericFilterType value)
    {
        obj.SetValue(ColumnNumberFilterTypeProperty, value);
    }

    #endregion ColumnNumberFilterType property

    /// <summary>
    /// The header's text is written here only when needTransliterate is true, and then through a
    /// post queued to the UI thread, so it is stored after this method returns. CreateFilter runs
    /// at once in both cases.
    /// </summary>
    internal static void ApplyTextFilter(this Avalonia.Controls.DataGrid dataGrid, DataGridColumnHeader columnHeader, string filter, bool needTransliterate)
    {
        if (needTransliterate)
        {
            Dispatcher.UIThread.Post(() => columnHeader.SetValue(ColumnFilterTextProperty, filter));
        }

        DataGridExtension.CreateFilter(dataGrid);
    }

    internal static int GetColumnIndex(this Avalonia.Controls.DataGrid dataGrid, DataGridColumnHeader columnHeader)
    {
        // IndexOf returns -1 when the header has no column or its column is not in this grid's
        // Columns.
        return dataGrid.Columns.IndexOf(GetColumn(columnHeader));
    }
}
