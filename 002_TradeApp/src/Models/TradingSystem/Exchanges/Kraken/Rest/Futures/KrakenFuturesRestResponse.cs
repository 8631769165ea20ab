/*
 * Maps the common envelope of Kraken Futures REST replies: the result text, an error list or a
 * single error string, and the server time.
 */
using SpanJson;
using System;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

internal record KrakenFuturesRestResponse()
{
    [DataMember(Name = "errors")]
    public KrakenFuturesError[]? Errors { get; set; }

    [DataMember(Name = "error")]
    public string? Error { get; set; }

    /// <summary>
    /// Ordinal comparison, so "Success" or a null Result gives false.
    /// </summary>
    public bool Success => string.Equals(Result, "success", StringComparison.Ordinal);

    [DataMember(Name = "result")]
    public string? Result { get; set; }

    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "serverTime")]
    public DateTime ServerTime { get; set; }
}
