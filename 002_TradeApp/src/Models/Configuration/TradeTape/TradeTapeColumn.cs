/*
 * Holds one trade tape column's fixed type, its width and visibility, and the left offset and
 * title, which only code in the same assembly can set, such as the layout that positions the
 * columns.
 */
using System;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.Models.Configuration.TradeTape;

public sealed class TradeTapeColumn
{
    /// <summary>
    /// These bounds are applied only by the layout's SetWidth. The constructor and the Width setter
    /// store any value as given.
    /// </summary>
    public const int MinWidth = 40;
    public const int MaxWidth = 300;
    
    private readonly TradeTapeColumnType _type;
    private int _width;
    private bool _isVisible;

    /// <summary>
    /// Set by the layout's Recalculate. Hidden columns keep whatever offset they last had.
    /// </summary>
    private int _x;
    private string _title;
    
    public TradeTapeColumn(TradeTapeColumnType type, int width)
    {
        _title = string.Empty;
        _type = type;
        _width = width;
        _isVisible = true;
    }
    
    public TradeTapeColumnType Type => _type;
    
    public int Width
    { 
        get => _width;
        set => _width = value;
    }
    
    public bool IsVisible
    {
        get => _isVisible;
        set => _isVisible = value;
    }
    
    public int X
    {
        get => _x;
        internal set => _x = value;
    }

    public string Title
    {
        get => _title;
        internal set => _title = value;
    }
}
