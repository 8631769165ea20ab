/*
 * Holds one REST trade, which is the input to the REST ToTick overload. Time and side are read
 * from strings, and price and size are read through the decimal converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;

[DataContract]
internal sealed record  CoinbaseTrade
{
    [DataMember(Name="time")] 
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Timestamp { get; set; }

    [DataMember(Name="product_id")]
    public string Symbol { get; set; }

    [DataMember(Name="price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name="size")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name="side")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<CoinbaseOrderSide>))]
    public CoinbaseOrderSide OrderSide { get; set; }

    /// <summary>
    /// Symbol starts empty, so it is not null when the payload leaves out product_id.
    /// </summary>
    public CoinbaseTrade()
=> Symbol = string.Empty;
}
