/*
 * One executed spot trade read from JSON: a buyer flag, commission, price, quantity, symbol and
 * time. The decimals go through SpanDecimalConverter, and the time value goes through
 * SpanDateTimeFromLongConverter into a DateTime.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

internal sealed record AsterUserTrade : IEquatable<AsterUserTrade>
{
    [DataMember(Name = "isBuyer")]
    public bool Buyer { get; set; }

    [DataMember(Name = "commission"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Commission { get; set; }

    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "qty"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Qty { get; set; }

    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    [DataMember(Name = "time"), JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Only Symbol needs a default here, because the other properties are value types and start at
    /// false, zero or default(DateTime).
    /// </summary>
    public AsterUserTrade()
    {
        Symbol = string.Empty;
    }

    /// <summary>
    /// Copies every property for with expressions, and all of them are value types or strings, so
    /// the copy shares no mutable state with the original.
    /// </summary>
    private AsterUserTrade(AsterUserTrade original)
    {
        Buyer = original.Buyer;
        Commission = original.Commission;
        Price = original.Price;
        Qty = original.Qty;
        Symbol = original.Symbol;
        DateTime = original.DateTime;
    }
}
