/*
 * Holds an exchange error made of a numeric code, a message and a label. The code and message can
 * be filled from the JSON fields "code" and "msg", or any of the values can be set through a
 * constructor.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Interfaces;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;

internal sealed class BitgetAPIException : IExchangeException
{
    public BitgetAPIException()
    {
        // -1 stands for "no code given". The message-only constructor passes it through chaining,
        // and the label constructor sets it directly.
        Code = -1;
    }

    public BitgetAPIException(string message) : this(message, -1)
    {
    }

    public BitgetAPIException(string message, int code)
    {
        Code = code;
        Message = message;
        Label = null;
    }

    public BitgetAPIException(string message, string label)
    {
        Code = -1;
        Message = message;
        Label = label;
    }

    [DataMember(Name = "code"), JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
    public int Code { get; set; }

    [DataMember(Name = "msg")]
    public string Message { get; set; }

    /// <summary>
    /// Label is excluded from JSON, so only the (message, label) constructor or a direct assignment
    /// sets it.
    /// </summary>
    [IgnoreDataMember]
    public string Label { get; set; }
}
