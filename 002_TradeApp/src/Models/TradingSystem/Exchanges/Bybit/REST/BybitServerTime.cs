/*
 * Holds the server clock from Bybit's time endpoint. SpanLongFromStringConverter parses timeNano
 * from a string into a long.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

/// <summary>
/// https://bybit-exchange.github.io/docs/v5/market/time
/// </summary>
internal sealed record class BybitServerTime()
{
    [DataMember(Name = "timeNano"), JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
    public long TimeNano
    {
        get; set;
    }
}
