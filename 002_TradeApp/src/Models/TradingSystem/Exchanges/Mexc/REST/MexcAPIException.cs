/*
 * Holds one exchange error: a numeric code and a message, mapped from the JSON keys "code" and
 * "msg", plus a Label that serialization ignores.
 */
using System.Runtime.Serialization;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;

internal sealed class MexcAPIException : IExchangeException
{

    [DataMember(Name = "code")]
    public int Code { get; set; }

    [DataMember(Name = "msg")]
    public string Message { get; set; }

    [IgnoreDataMember]
    public string Label { get; set; }

    public MexcAPIException()
    {
        Code = -1;
    }
    public MexcAPIException(string message, int code)
    {
        Code = code;
        Message = message;
        Label = null;
    }
    /// <summary>
    /// The code -1 marks an error with no exchange-supplied code, the same default the
    /// parameterless constructor sets.
    /// </summary>
    public MexcAPIException(string message, string label)
    {
        Code = -1;
        Message = message;
        Label = label;
    }
}
