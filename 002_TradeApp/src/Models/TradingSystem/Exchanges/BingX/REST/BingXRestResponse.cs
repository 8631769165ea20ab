/*
 * Records for the envelope of a REST reply: a numeric code and a message, with the generic record
 * adding a typed data payload.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST;

internal record BingXRestResponse
{
    [DataMember(Name = "code")]
    public int Code { get; set; }

    [DataMember(Name = "msg")]
    public string Message { get; set; }
}

internal sealed record BingXRestResponse<T> : BingXRestResponse
{
    [DataMember(Name = "data")]
    public T Data { get; set; }
}
