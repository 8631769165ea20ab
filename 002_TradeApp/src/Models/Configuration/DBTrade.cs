using System;
using System.ComponentModel.DataAnnotations;
using Braroro.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.Configuration;

/// <summary>
/// Таблица с заполенными по ордерам сделками.
/// </summary>
internal sealed class DBTrade
{
    public DBTrade()
    {
    }

    /// <summary>
    /// Each call creates a new key, so storing one trade twice creates two rows.
    /// </summary>
    public DBTrade(IExchangeUserConnection connection, Trade trade)
    {
        ID = GuidUtility.GenerateNotCryptoQualityGuid();
        ConnectionID = connection.ID;
        // As in DBOrder, the symbol is stored only by its hash code.
        SymbolHash = trade.Symbol.GetHashCode();
        Price = trade.Price;
        Quantity = trade.Quantity;
        Fee = trade.Fee;
        Side = trade.Side;
        CreateTime = trade.CreateTime;
    }


    [Key]
    public Guid ID { get; set; }

    #region Order

    /// <summary>
    /// Price and quantity are stored as long, unlike the nullable long price and decimal quantity
    /// in DBOrder.
    /// </summary>
    public long Price { get; set; }

    public long Quantity { get; set; }

    /// <summary>
    /// Значение комиссии за сделку. Она всегда положительная в любой валюте.
    /// Commission always contains a positive number, any currency.
    /// </summary>
    public decimal Fee { get; set; }

    /// <summary>
    /// Сторона сделки.
    /// </summary>
    public OrderSide Side { get; set; }

    #endregion

    /// <summary>
    /// Ссылка на таблицу с информацией о подключениях.
    /// </summary>
    public Guid ConnectionID { get; set; }

    /// <summary>
    /// Ссылка на таблицу с инстрментами.
    /// </summary>
    public int SymbolHash { get; set; }

    public DateTime CreateTime { get; set; }
}
