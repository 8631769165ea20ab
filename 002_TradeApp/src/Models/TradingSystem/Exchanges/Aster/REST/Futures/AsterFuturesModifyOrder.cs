using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

/// <summary>
/// aster futures order modify result
/// </summary>
internal sealed record AsterFuturesModifyOrder : AsterFuturesOrder
{
    /// <summary>
    /// Error Code; Success is 200
    /// </summary>
    [DataMember(Name = "code")]
    public int Code { get; set; }

    /// <summary>
    /// Error Message
    /// </summary>
    [DataMember(Name = "msg")]
    public string Message { get; set; } = string.Empty;
}
