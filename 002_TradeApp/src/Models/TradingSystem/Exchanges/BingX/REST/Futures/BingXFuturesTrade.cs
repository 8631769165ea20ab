/*
 * Maps one futures trade from JSON. Custom converters turn price and quantity into decimal and
 * turn the long "time" field into a DateTime.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;

[DataContract]
internal sealed record BingXFuturesTrade
{
    [DataMember(Name = "price")]
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal Price { get; init; }
    
    [DataMember(Name = "qty")]
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal Quantity { get; init; }

    [DataMember(Name = "time")]
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromLongConverter))]
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Read as a plain bool from "isBuyerMaker", with no converter.
    /// </summary>
    [DataMember(Name = "isBuyerMaker")] 
    public bool BuyerIsMaker { get; init; }
}
