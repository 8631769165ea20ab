/*
 * Argument entry of a socket subscription request, naming the channel and the instrument under the
 * keys channel and instId.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXMarkPriceSocketArgs
{
    public OKXMarkPriceSocketArgs()
    {
        Channel = string.Empty;
        Symbol = string.Empty;
    }

    [DataMember(Name = "channel")]
    public string Channel { get; set; }

    [DataMember(Name = "instId")]
    public string Symbol { get; set; }
}
