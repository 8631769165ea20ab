/*
 * Data contract for a JSON message that names only an exchange.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.RMS;

[DataContract]
internal sealed record RMSBlockRemovedMessage
{
    [DataMember(Name = "exchange")]
    public string Exchange { get; set; } = string.Empty;
}
