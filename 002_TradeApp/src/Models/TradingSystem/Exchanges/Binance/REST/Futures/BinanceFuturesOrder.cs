#nullable enable
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Represents a Futures order. 
/// See <c>https://binance-docs.github.io/apidocs/ubinance_FuturesIds/#query-order-user_data</c>
/// </summary>
[DataContract]
internal record BinanceFuturesOrder
{
    /// <summary>
    /// Symbol.
    /// </summary>
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Order id.
    /// </summary>
    [DataMember(Name = "orderId")]
    public long Id { get; set; }

    /// <summary>
    /// Client order id.
    /// </summary>
    [DataMember(Name = "clientOrderId")]
    public string ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Order price.
    /// </summary>
    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// Last filled quantity.
    /// </summary>
    [DataMember(Name = "executedQty"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LastFilledQuantity { get; set; }

    /// <summary>
    /// Quantity.
    /// </summary>
    [DataMember(Name = "origQty"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Indicates if order closes position.
    /// </summary>
    [DataMember(Name = "closePosition")]
    public bool ClosePosition { get; set; }

    /// <summary>
    /// Order side: Buy or Sell.
    /// </summary>
    [DataMember(Name = "side")]
    public BinanceOrderSide Side { get; set; }

    /// <summary>
    /// Order status.
    /// </summary>
    [DataMember(Name = "status"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderStatus>))]
    public BinanceOrderStatus Status { get; set; }

    /// <summary>
    /// Stop price (null if not set).
    /// </summary>
    [DataMember(Name = "stopPrice"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? StopPrice { get; set; }

    /// <summary>
    /// Indicates how long an order will be active before expiration.
    /// </summary>
    [DataMember(Name = "timeInForce"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceTimeInForce>))]
    public BinanceTimeInForce TimeInForce { get; set; }

    /// <summary>
    /// Order type.
    /// </summary>
    [DataMember(Name = "type"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceFuturesOrderType>))]
    public BinanceFuturesOrderType Type { get; set; }

    /// <summary>
    /// Order update time.
    /// </summary>
    [DataMember(Name = "updateTime"), JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime UpdateTime { get; set; }

    /// <summary>
    /// Order create time.
    /// </summary>
    [DataMember(Name = "time"), JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Order GTD.
    /// </summary>
    [DataMember(Name = "goodTillDate"), JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? GoodTillDate { get; set; }
}
