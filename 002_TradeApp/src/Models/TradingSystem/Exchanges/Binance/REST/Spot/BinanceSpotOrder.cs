/*
 * Maps one spot order from the exchange's JSON onto a mutable record, using the converters named
 * in the attributes to read strings, decimals, enums and timestamps into typed values. The Price
 * getter works out an average fill price for filled market orders whose stored price is zero. The
 * private copy constructor is the one that record cloning and with-expressions use, and it copies
 * every field, including the raw price.
 */
using System;
using SpanJson;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

internal sealed record BinanceSpotOrder
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "orderId")]
    public long Id { get; set; }

    [DataMember(Name = "clientOrderId")]
    public string ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Reading Price can return a derived value rather than the stored one, so a read followed by a
    /// write may replace the zero with the computed average.
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price
    {
        get
        {
            // A market order is stored with a price of zero, so the average is worked out from the
            // fills, for example a quote total of 50 over 2 filled units gives 25. The nonzero
            // QuantityFilled check prevents division by zero, so an unfilled market order still
            // returns 0.
            if (_price == decimal.Zero && Type == BinanceSpotOrderType.MARKET && QuantityFilled != decimal.Zero)
                return QuoteQuantityFilled / QuantityFilled;
            
            return _price;
        }
        set => _price = value;
    }
    /// <summary>
    /// Holds the price exactly as deserialized or set, without the derived value.
    /// </summary>
    private decimal _price;
    
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "origQty")]
    public decimal Quantity { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "executedQty")]
    public decimal QuantityFilled { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "cummulativeQuoteQty")]
    public decimal QuoteQuantityFilled { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderStatus>))]
    [DataMember(Name = "status")]
    public BinanceOrderStatus Status { get; set; }

    [DataMember(Name = "timeInForce")]
    public BinanceTimeInForce TimeInForce { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSpotOrderType>))]
    [DataMember(Name = "type")]
    public BinanceSpotOrderType Type { get; set; }

    [DataMember(Name = "side")]
    public BinanceOrderSide Side { get; set; }

    [DataMember(Name = "stopPrice")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? StopPrice { get; set; }

    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    [DataMember(Name = "updateTime")]
    public DateTime? UpdateTime { get; set; }

    public BinanceSpotOrder() { }

    private BinanceSpotOrder(BinanceSpotOrder original)
    {
        // Copies the field and not Price, so a clone of a zero-priced market order still derives
        // its average from its own fill totals.
        _price = original._price;
        Symbol = original.Symbol;
        Id = original.Id;
        ClientOrderId = original.ClientOrderId;
        Quantity = original.Quantity;
        QuantityFilled = original.QuantityFilled;
        QuoteQuantityFilled = original.QuoteQuantityFilled;
        Status = original.Status;
        TimeInForce = original.TimeInForce;
        Type = original.Type;
        Side = original.Side;
        StopPrice = original.StopPrice;
        CreateTime = original.CreateTime;
        UpdateTime = original.UpdateTime;
    }
}
