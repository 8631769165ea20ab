/*
 * Record for the Binance server clock reply. SpanDateTimeFromLongConverter turns the numeric
 * serverTime value into a DateTime.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;

#pragma warning disable CA1056
#pragma warning disable CA1819

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

using Braroro.JSON;

internal sealed record BinanceServerTime 
{
    private DateTime _ServerTime;


    [DataMember(Name = "serverTime")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime ServerTime { get => _ServerTime; set => _ServerTime = value; }


    public BinanceServerTime()
    {
    }

    /// <summary>
    /// This is private and not virtual because the record is sealed.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("ServerTime = "); builder.Append(ServerTime.ToString());
        return true;
    }
}
