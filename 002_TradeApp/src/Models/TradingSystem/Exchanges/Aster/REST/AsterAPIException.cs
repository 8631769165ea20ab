/*
 * Holds an error reply from the Aster REST API: code and msg map from JSON, while Label is
 * excluded from serialization and only set in code.
 */
using System.Runtime.Serialization;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

internal sealed class AsterAPIException : IExchangeException
{
    [DataMember(Name = "code")]
    public int Code { get; set; }

    [DataMember(Name = "msg")]
    public string Message { get; set; }

    [IgnoreDataMember]
    public string? Label { get; set; }

    /// <summary>
    /// Leaves Code at zero and Message empty rather than null.
    /// </summary>
    public AsterAPIException()
    {
        Message = string.Empty;
    }

    public AsterAPIException(string message, int code)
    {
        Code = code;
        Message = message;
    }
}
