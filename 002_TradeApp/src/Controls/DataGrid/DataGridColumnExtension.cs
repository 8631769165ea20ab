/*
 * Keeps filter settings on Avalonia DataGrid columns: the name of a row property to filter on, a
 * getter that reads that value from a row, and a filter type. A change subscription ties the first
 * to the second. Setting the property name builds the getter by reflection against the owning
 * grid's row data type, and clearing the name clears the getter. The owning grid and the header
 * cell are reached by reading members by name through reflection.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using System.Reflection;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.DataGrid;

internal sealed class DataGridColumnExtension
{
    /// <summary>
    /// Name of the row property this column filters on; every change rebuilds ColumnValue through
    /// the subscription in the static constructor.
    /// </summary>
    public static readonly AttachedProperty<string> FilterDataSourceProperty = AvaloniaProperty
        .RegisterAttached<global::Avalonia.Controls.DataGridColumn, global::Avalonia.Controls.DataGridColumn, string>(
            "FilterDataSource");

    /// <summary>
    /// Maps a row object to the value the column filter uses. If the grid or its row type cannot be
    /// found when the source is set, this keeps its earlier value.
    /// </summary>
    public static readonly AttachedProperty<Func<object, object>> ColumnValueProperty = AvaloniaProperty
        .RegisterAttached<global::Avalonia.Controls.DataGridColumn, global::Avalonia.Controls.DataGridColumn, Func<object, object>>(
            "ColumnValue");

    public static readonly AttachedProperty<DataGridColumnFilterType> FilterTypeProperty = AvaloniaProperty
        .RegisterAttached<global::Avalonia.Controls.DataGridColumn, global::Avalonia.Controls.DataGridColumn, DataGridColumnFilterType>(
            "FilterType", DataGridColumnFilterType.None);

    static DataGridColumnExtension()
    {
        FilterDataSourceProperty.Changed.Subscribe(x =>
        {
            var col = (Avalonia.Controls.DataGridColumn)x.Sender;
            var dataSource = x.NewValue.Value;

            // The argument is a string, so this calls the overload that resolves a getter, not the
            // Func setter; a null name clears the getter.
            SetColumnValue(col, dataSource);
        });
    }

    #region Column FilterDataSource property

    public static string GetFilterDataSource(Avalonia.Controls.DataGridColumn obj)
    {
        return obj.GetValue(FilterDataSourceProperty);
    }
    public static void SetFilterDataSource(Avalonia.Controls.DataGridColumn obj, string value)
    {
        obj.SetValue(FilterDataSourceProperty, value);
    }

    #endregion FilterDataSource property

    #region Column ColumnValue property

    public static Func<object, object> GetColumnValue(Avalonia.Controls.DataGridColumn obj)
    {
        return obj.GetValue(ColumnValueProperty);
    }
    public static void SetColumnValue(Avalonia.Controls.DataGridColumn obj, Func<object, object> value)
    {
        obj.SetValue(ColumnValueProperty, value);
    }

    #endregion ColumnValue property

    #region Column FilterType property

    public static DataGridColumnFilterType GetFilterType(Avalonia.Controls.DataGridColumn obj)
    {
        return obj.GetValue(FilterTypeProperty);
    }
    public static void SetFilterType(Avalonia.Controls.DataGridColumn obj, DataGridColumnFilterType value)
    {
        obj.SetValue(FilterTypeProperty, value);
    }

    #endregion FilterType property

    /// <summary>
    /// Builds a getter for propertyName from the row type that DataGridExtension reports for the
    /// owning grid, then stores it as ColumnValue.
    /// </summary>
    public static void SetColumnValue(Avalonia.Controls.DataGridColumn col, string propertyName)
    {
        if (propertyName == null)
        {
            // The cast selects the Func overload; a bare null would be ambiguous between the two
            // SetColumnValue methods.
            SetColumnValue(col, (Func<object, object>)null);

            return;
        }

        var owner = ReflectionUtility.GetPropertyValue<Avalonia.Controls.DataGrid>(col, "OwningGrid");
        // A column not yet attached to a grid, or a grid with no row type, returns here and leaves
        // the previous getter in place.
        if (owner == null)
            return;

        var dataType = DataGridExtension.GetRowDataType(owner);
        if (dataType == null)
            return;

        Func<object, object> getter;

        // KeyValuePair rows read the property from the pair's Value. For example, with rows of
        // KeyValuePair<int, T> and the name "Price", the getter reads pair.Value and then its
        // Price.
        if(dataType.IsGenericType && dataType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
        {
            getter = (obj) =>
            {
                var type = obj.GetType();
                // This is resolved from each row's runtime type on every call, not once when the
                // getter is built.
                var valueGetter = ReflectionUtility.GetGetterByType(type.GetGenericArguments()[1], propertyName);
                var value = type.GetProperty("Value").GetValue(obj);

                return valueGetter(value);
            };
        }
        else
        {
            getter = ReflectionUtility.GetGetterByType(dataType, propertyName);
        }

        SetColumnValue(col, getter);
    }

    public static Avalonia.Controls.DataGridColumnHeader GetColumnHeader(Avalonia.Controls.DataGridColumn col)
    {
        return ReflectionUtility.GetPropertyValue<Avalonia.Controls.DataGridColumnHeader>(col, "HeaderCell");
    }
}
