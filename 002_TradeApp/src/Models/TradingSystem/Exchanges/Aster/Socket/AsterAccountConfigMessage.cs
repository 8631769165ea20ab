/*
 * Socket message whose ac field holds the account configuration; the constructor fills it in so
 * that it is not null by default.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal sealed record AsterAccountConfigMessage : AsterSocketMessage
{
    public AsterAccountConfigMessage()
    {
        AccountConfig = new AsterAccountConfigData();
    }

    [DataMember(Name = "ac")]
    public AsterAccountConfigData AccountConfig { get; set; }
}
