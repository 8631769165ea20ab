/*
 * Holds a table column's layout settings: name, title key, visibility, width and order. Visibility
 * and width raise change notifications when they change. Columns are saved as ';'-separated
 * entries of the form name:titleKey:visible:width:order, for example "Price:Price:True:80.5:2".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.ViewModels;
using TradeApp.Core.Utils;

namespace TradeApp.Models;

class TableColumnInfo(string name, string titleKey, bool isVisible, double width, byte visualOrder) : ViewModelBase
{
    public string Name { get; init; } = name;
    public string TitleKey { get; init; } = titleKey;
    /// <summary>
    /// The title text is looked up again on each read, so it follows the current localizer.
    /// </summary>
    public string TitleKeyLocalized => ProgramCore.Localizer[TitleKey];
    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }
    public double Width
    {
        get => _width;
        set => this.RaiseAndSetIfChanged(ref _width, value);
    }
    public byte VisualOrder { get; init; } = visualOrder;
    private bool _isVisible = isVisible;
    private double _width = width;

    /// <summary>
    /// A visible column of automatic width (-1) whose title key is its name.
    /// </summary>
    public TableColumnInfo(string name, byte visualOrder) : this(name, name, true, -1.0, visualOrder)
    {
    }

    /// <summary>
    /// Entries that FromString cannot read are dropped. If nothing remains, a new empty list with
    /// capacity 20 is returned.
    /// </summary>
    public static List<TableColumnInfo> FromListString(string filtersStr)
    {
        string[] filters = filtersStr.Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (filters.Length == 0)
        {
            return new(20);
        }
        
        List<TableColumnInfo> list = new(20);
        foreach (var filterStr in filters)
        {
            if (FromString(filterStr) is { } info)
            {
                list.Add(info);
            }
        }
        if (list.Count == 0)
        {
            return new(20);
        }

        return list;
    }

    /// <summary>
    /// Returns null when the input is null or does not split into exactly five parts. Any field
    /// that fails to parse keeps its default, which is false for visibility and 0 for width and
    /// order.
    /// </summary>
    public static TableColumnInfo FromString(string filterStr)
    {
        if (filterStr == null) return null;
        string[] p = filterStr.Split(':');
        if (p.Length != 5) return null;

        string name = p[0];
        string titleKey = p[1];
        bool isVisible;
        bool.TryParse(p[2], out isVisible);
        double width;
        double.TryParse(p[3].ToCulteredNumberStr(), CultureInfo.InvariantCulture, out width);
        byte visualOrder;
        byte.TryParse(p[4], out visualOrder);
        TableColumnInfo ci = new(name, titleKey, isVisible, width, visualOrder);
        return ci;
    }

    public override string ToString()
    {
        // Invariant culture writes the width with '.' and the flag as True or False, which is the
        // form FromString expects.
        return string.Create(CultureInfo.InvariantCulture, $"{Name}:{TitleKey}:{IsVisible}:{Width}:{VisualOrder}");
    }

    /// <summary>
    /// The copy takes the current visibility and width, so later changes to either object do not
    /// affect the other.
    /// </summary>
    internal TableColumnInfo Clone() => new(Name, TitleKey, IsVisible, Width, VisualOrder);
}
