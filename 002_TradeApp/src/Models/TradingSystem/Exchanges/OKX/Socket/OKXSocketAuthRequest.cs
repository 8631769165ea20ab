/*
 * Socket login message wrapping an operation name and a list of auth argument entries. Both start
 * empty, ready to be filled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXSocketAuthRequest
{
    public OKXSocketAuthRequest()
    {
        Op = string.Empty;
        Args = [];
    }

    [DataMember(Name = "op")]
    public string Op { get; set; }

    [DataMember(Name = "args")]
    public List<OKXSocketAuthArgs> Args { get; set; }
}
