/*
 * Data contract for a socket message keyed by event, arg, op, code and msg; every field is
 * nullable, so a message carrying only some keys still maps.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

[DataContract]
internal sealed record BitgetSocketEvent
{
   [DataMember(Name = "event")]
   public string? Event { get; set; }

   [DataMember(Name = "arg")]
   public BitgetSocketArgs? Args { get; set; }

   [DataMember(Name = "op")]
   public string? Op { get; set; }

   [DataMember(Name = "code")]
   public int? Code { get; set; }

   [DataMember(Name = "msg")]
   public string? Message { get; set; }
}
