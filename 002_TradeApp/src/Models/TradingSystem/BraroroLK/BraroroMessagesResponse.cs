/*
 * Wraps a JSON body whose "messages" array holds BraroroMessage records.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK;

internal sealed record BraroroMessagesResponse
{
    [DataMember(Name = "messages")]
    public BraroroMessage[] Messsages { get; set; }
}
