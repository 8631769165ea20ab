using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// A public trade as the REST API returns it (/api/v4/spot/trades).
/// </summary>
[DataContract]
internal sealed record GateIoSpotTrade
{
    /// <summary>
    /// create_time_ms is read from a string into a DateTime.
    /// </summary>
    [DataMember(Name = "create_time_ms"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// side has no custom converter, unlike the other fields, so it uses the default enum handling.
    /// </summary>
    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    [DataMember(Name = "currency_pair"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "amount"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }
}
