/*
 * Base wrapper for combined-stream socket messages, holding the stream name, which defaults to an
 * empty string.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal record AsterSocketAggregatedMessage
{
    public AsterSocketAggregatedMessage()
    {
        Stream = string.Empty;
    }

    [DataMember(Name = "stream")]
    public string Stream { get; set; }
}
