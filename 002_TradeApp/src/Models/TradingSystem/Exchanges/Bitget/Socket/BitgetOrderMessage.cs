#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

/// <summary>
/// Shared shape of an order update; each concrete subclass supplies the exchange field names and
/// converters by overriding every abstract property.
/// </summary>
internal abstract record BitgetOrderMessage
{
    /// <summary>
    /// Copy constructor used by record cloning and with-expressions; it copies every property
    /// through the overrides, so a new property must be added here too or clones will drop it.
    /// </summary>
    protected BitgetOrderMessage(BitgetOrderMessage original)
    {
        this.Symbol = original.Symbol;
        this.Id = original.Id;
        this.ClientOrderId = original.ClientOrderId;
        this.Price = original.Price;
        this.StopPrice = original.StopPrice;
        this.Quantity = original.Quantity;
        this.Type = original.Type;
        this.Side = original.Side;
        this.Status = original.Status;
        this.CreateTime = original.CreateTime;
        this.UpdateTime = original.UpdateTime;
    }

    protected BitgetOrderMessage() { }

    /// <summary>
    /// Order symbol (sometimes exchange-specific).
    /// </summary>
    public abstract string Symbol { get; set; }

    /// <summary>
    /// Order ID (created by exchange).
    /// </summary>
    public abstract string Id { get; set; }

    /// <summary>
    /// Client-supplied order ID.
    /// </summary>
    public abstract string ClientOrderId { get; set; }

    /// <summary>
    /// Order price.
    /// </summary>
    public abstract decimal Price { get; set; }

    /// <summary>
    /// Stop-loss or take-profit trigger price.
    /// </summary>
    public abstract decimal StopPrice { get; set; }

    /// <summary>
    /// Order size.
    /// </summary>
    public abstract decimal Quantity { get; set; }

    /// <summary>
    /// Order type.
    /// </summary>
    public abstract BitgetOrderType Type { get; set; }

    /// <summary>
    /// Order side (buy/sell).
    /// </summary>
    public abstract BitgetOrderSide Side { get; set; }

    /// <summary>
    /// Order status (new, filled, partially filled, etc.).
    /// </summary>
    public abstract BitgetOrderStatus Status { get; set; }

    /// <summary>
    /// Order creation time.
    /// </summary>
    public abstract DateTime CreateTime { get; set; }

    /// <summary>
    /// Order most recent update time.
    /// </summary>
    public abstract DateTime UpdateTime { get; set; }
}
