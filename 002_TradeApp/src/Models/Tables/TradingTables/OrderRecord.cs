/*
 * Turns one open order into a grid row. The constructor copies the parts that identify the order:
 * client and exchange ids, creation time, symbol, formats, side and type. It then calls
 * UpdateOrder to fill the price, stop price and quantity. UpdateOrder is public, so later
 * snapshots of the order can refresh the same row. Quantity shows the part still open, while
 * QuantityLong holds the full order quantity. OnTimeZoneChanged re-raises Time so that bound views
 * redisplay it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Avalonia.Controls;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.Tables.TradingTables;

internal sealed class OrderRecord : ViewModelBase
{
    private SymbolType m_symbolType;
    private string m_connectionName = string.Empty;
    private DateTime m_time;
    private string m_symbolName = string.Empty;
    private OrderSide m_side;
    private OrderType m_orderType;
    private decimal? m_price;
    private decimal? m_stopPrice;
    private decimal m_quantity;
    private string m_symbolTypeTitle = string.Empty;
    private bool m_isCloseButtonEnabled;

    private readonly Symbol m_symbol;
    private readonly string m_orderId;
    private readonly string m_exchangeOrderId;
    private readonly string m_tickSizeFormat;
    private readonly string m_stepSizeFormat;
    /// <summary>
    /// These long fields are not readonly because UpdateOrder rewrites them through private setters
    /// that raise no notifications.
    /// </summary>
    private long? m_priceLong;
    private long? m_stopPriceLong;
    private long m_quantityLong;

    private int m_rowID;
    private DataGridRow? m_row;

    public OrderRecord(Order order, string connectionName)
    {
        // The close button starts enabled and can be switched off through IsCloseButtonEnabled.
        m_isCloseButtonEnabled = true;
        m_connectionName = connectionName;

        m_orderId = order.ClientID;
        m_exchangeOrderId = order.ExchangeOrderID;
        // Time starts as the creation time. UpdateOrder keeps it when the order has no UpdateTime.
        m_time = order.CreateTime;
        m_symbol = order.Symbol;
        m_symbolName = order.Symbol.Title;
        AssetType = order.Symbol.Type;
        m_tickSizeFormat = order.Symbol.TickSizeFormatSeparated;
        m_stepSizeFormat = order.Symbol.StepSizeFormatSeparated;
        m_side = order.Side;
        m_orderType = order.Type;

        // Must run after m_symbol and the other fields are set, because Time needs its creation
        // value first.
        UpdateOrder(order);
    }

    public int RowID
    {
        get => m_rowID;
        set => m_rowID = value;
    }

    [NotMapped]
    public Symbol Symbol
    {
        get => m_symbol;
    }

    public SymbolType AssetType
    {
        get => m_symbolType;
        set
        {
            RaiseAndSetIfChanged(ref m_symbolType, value);
            SymbolTypeTitle = m_symbolType.GetLabel();
        }
    }

    public string SymbolTypeTitle
    {
        get => m_symbolTypeTitle;
        set => RaiseAndSetIfChanged(ref m_symbolTypeTitle, value);
    }

    public string OrderID
    {
        get => m_orderId;
    }

    public string ExchangeOrderID
    {
        get => m_exchangeOrderId;
    }

    public string ConnectionName
    {
        get => m_connectionName;
        set => RaiseAndSetIfChanged(ref m_connectionName, value);
    }

    public DateTime Time
    {
        get => m_time;
        set => RaiseAndSetIfChanged(ref m_time, value);
    }

    public string SymbolName
    {
        get => m_symbolName;
        set => RaiseAndSetIfChanged(ref m_symbolName, value);
    }

    public string TickSizeFormat
    {
        get => m_tickSizeFormat;
    }

    public string StepSizeFormat
    {
        get => m_stepSizeFormat;
    }

    public OrderSide Side
    {
        get => m_side;
        set => RaiseAndSetIfChanged(ref m_side, value);
    }

    public OrderType OrderType
    {
        get => m_orderType;
        set => RaiseAndSetIfChanged(ref m_orderType, value);
    }

    public long? PriceLong
    {
        get => m_priceLong;
        private set => m_priceLong = value;
    }

    public decimal? Price
    {
        get => m_price;
        set => RaiseAndSetIfChanged(ref m_price, value);
    }

    public long? StopPriceLong
    {
        get => m_stopPriceLong;
        private set => m_stopPriceLong = value;
    }

    public decimal? StopPrice
    {
        get => m_stopPrice;
        set => RaiseAndSetIfChanged(ref m_stopPrice, value);
    }

    public long QuantityLong
    {
        get => m_quantityLong;
        private set => m_quantityLong = value;
    }

    public decimal Quantity
    {
        get => m_quantity;
        set => RaiseAndSetIfChanged(ref m_quantity, value);
    }

    public bool IsCloseButtonEnabled
    {
        get => m_isCloseButtonEnabled;
        set => RaiseAndSetIfChanged(ref m_isCloseButtonEnabled, value);
    }

    public DataGridRow? Row
    {
        get => m_row;
        set => m_row = value;
    }

    /// <summary>
    /// Uses the passed order's own Symbol for conversions, not the stored m_symbol.
    /// </summary>
    public void UpdateOrder(Order order)
    {
        // A null UpdateTime keeps the current Time, which is the creation time on the first call.
        Time = order.UpdateTime ?? Time;

        PriceLong = order.Price;
        // When Price is null, PriceLong becomes null but Price keeps its previous decimal value,
        // which is null on the first call. The same holds for the stop price below.
        if (order.Price.HasValue)
        {
            Price = order.Symbol.GetRealPrice(order.Price.Value);
        }

        StopPriceLong = order.StopPrice;
        if (order.StopPrice.HasValue)
        {
            StopPrice = order.Symbol.GetRealPrice(order.StopPrice.Value);
        }

        // QuantityLong converts the full order quantity, while Quantity shows what is still open.
        // Example: Quantity 10 and ExecutedQuantity 4 give Quantity 6, while QuantityLong still
        // stands for 10.
        QuantityLong = order.Symbol.GetLongQuantity(order.Quantity);
        Quantity = order.Quantity - order.ExecutedQuantity;
    }

    /// <summary>
    /// Time itself is unchanged. Raising the notification makes bindings read it again and
    /// redisplay it.
    /// </summary>
    internal void OnTimeZoneChanged()
    {
        RaisePropertyChanged(nameof(Time));
    }
}
