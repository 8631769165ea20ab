using System;
using System.ComponentModel.DataAnnotations;
using Braroro.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.Configuration;

/// <summary>
/// Таблица с ордерами.
/// </summary>
public sealed class DBOrder
{
    /// <summary>
    /// Parameterless constructor for materialization by Entity Framework Core; every other value
    /// stays at its default until the context fills it.
    /// </summary>
    public DBOrder() =>
        ClientID = string.Empty;

    /// <summary>
    /// Copies a live order into a new row with a freshly generated key, so saving the same order
    /// twice produces two rows.
    /// </summary>
    internal DBOrder(DBType type, Order order)
    {
        ClientID = string.Empty;

        OrderType = type;
        ID = GuidUtility.GenerateNotCryptoQualityGuid();
        ConnectionID = order.ExchangeConnectionID;
        // Only the symbol's hash code is stored, so the row can be matched to a symbol only
        // through a value computed the same way.
        SymbolHash = order.Symbol.GetHashCode();
        Price = order.Price;
        StopPrice = order.StopPrice;
        Status = order.Status;
        Quantity = order.Quantity;
        Side = order.Side;
        Type = order.Type;
        ExchangeID = order.ExchangeOrderID;
        RejectReason = order.RejectReason;
        RejectReasonOriginal = order.RejectReasonOriginal;
        ExecutedQuantity = order.ExecutedQuantity;
        IsPositionClose = order.IsPositionClose;
        Ping = order.Ping;
        ClientID = order.ClientID;
        TrailingDelta = order.TrailingDelta;
        UpdateTime = order.UpdateTime;
        CreateTime = order.CreateTime;
        GoodTillTime = order.GoodTillTime;
    }


    /// <summary>
    /// Defaults to a plain client-side order when a row is created without the copying constructor.
    /// </summary>
    public DBType OrderType { get; private set; } = DBType.ClientSide;

    [Key]
    public Guid ID { get; set; }

    public string? ExchangeID { get; set; }

    #region Order

    public string ClientID { get; set; }

    public OrderType Type { get; set; }

    public OrderSide Side { get; set; }

    public OrderStatus Status { get; set; }

    public long? Price { get; set; }

    public long? StopPrice { get; set; }

    public decimal Quantity { get; set; }

    public int? TrailingDelta { get; set; }

    #endregion


    /// <summary>
    /// Как много объема было обработано.
    /// </summary>
    public decimal ExecutedQuantity { get; set; }

    /// <summary>
    /// Является ли ордер закрывающим позицию.
    /// </summary>
    public bool IsPositionClose { get; set; }

    /// <summary>
    /// Get-only, so outside the copying constructor it can only be set by the persistence layer,
    /// never by application code.
    /// </summary>
    public DateTime CreateTime { get; }

    public DateTime? UpdateTime { get; set; }

    public DateTime? GoodTillTime { get; set; }

    public OrderRejectReason? RejectReason { get; set; }

    public string? RejectReasonOriginal { get; set; }

    /// <summary>
    /// Пинг биржи, во время размещения ордера.
    /// </summary>
    public uint? Ping { get; set; }


    /// <summary>
    /// Ссылка на таблицу с информацией о подключениях.
    /// </summary>
    public Guid ConnectionID { get; set; }

    /// <summary>
    /// Ссылка на таблицу с инстрментами.
    /// </summary>
    public int SymbolHash { get; set; }


    /// <summary>
    /// Marks what role the order plays: an ordinary order or a take-profit or stop-loss order.
    /// </summary>
    public enum DBType
    {
        /// <summary>
        /// Обычный ордер.
        /// </summary>
        ClientSide,

        /// <summary>
        /// Ордер на тейкпрофит.
        /// </summary>
        TakeProfit,

        /// <summary>
        /// Ордер на стоплосс.
        /// </summary>
        StopLoss,
    }
}
