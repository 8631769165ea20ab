using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

/// <summary>
/// Best bid and ask update from the futures feed; a missing price field leaves the property at
/// zero.
/// </summary>
[DataContract]
internal sealed record GateIoFuturesBookTickerMessage
{
   /// <summary>
   /// Отслеживаемый инструментом символ
   /// </summary>
   [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
   [DataMember(Name = "s")]
   public string Symbol { get; set; } = string.Empty;

   /// <summary>
   /// Лучшая цена покупок
   /// </summary>
   [DataMember(Name = "b")]
   [JsonCustomSerializer(typeof(SpanDecimalConverter))]
   public decimal BestBidPrice { get; set; }

   /// <summary>
   /// Лучшая цена продаж
   /// </summary>
   [JsonCustomSerializer(typeof(SpanDecimalConverter))]
   [DataMember(Name = "a")]
   public decimal BestAskPrice { get; set; }
}
