/*
 * Carries the state one chart render needs: the symbol, candle arrays, orders, display switches
 * and open-position figures. The primary constructor fixes the symbol and takes the orders list
 * and the extra kline dictionary. Every other property is set afterwards and starts at false, zero
 * or null.
 */
using System.Collections.Generic;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.DOM.Elements;

using TradeApp.Models.TradingSystem;

namespace TradeApp.Windows.ChartNew;

internal sealed class ChartRenderOptions(Symbol symbol, List<Order> orders, Dictionary<string, Kline[]> additionalKlines) : IRenderOptions
{
    public bool IsKeyFrame { get; set; }
    public Symbol Symbol { get; } = symbol;

    public bool IsSubscribed { get; set; }
    /// <summary>
    /// Starts as an empty array instead of null.
    /// </summary>
    internal Kline[] Klines { get; set; } = [];

    /// <summary>
    /// Holds the caller's dictionary itself, not a copy, so changes made on either side are shared.
    /// </summary>
    internal Dictionary<string, Kline[]> AdditionalKlines { get; set; } = additionalKlines;
    internal RenderType RenderPrice { get; set; }
    internal bool ShowLabels { get; set; }
    internal bool DrawWaterMark { get; set; }
    internal bool DrawGrid { get; set; }

    internal bool ShowLastPrice { get; set; }
    internal bool ShowLastVisiblePrice { get; set; }
    internal bool ShowTimeToNext { get; set; }

    internal Kline? LastVisibleKline { get; set; }
    internal Kline? LastKline { get; set; }

    /// <summary>
    /// Also holds the caller's list itself, not a copy.
    /// </summary>
    internal List<Order> Orders { get; set; } = orders;

    internal bool HasPosition { get; set; }
    internal decimal PositionPnl { get; set; }
    internal decimal PositionEntryPrice { get; set; }
    internal bool PositionLong { get; set; }
    internal decimal PositionVolume { get; set; }
}
