using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

/// <summary>
/// Best bid and ask update; either price may be absent and stays null.
/// </summary>
[DataContract]
internal sealed record AsterBookTickerMessage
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
   [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
   public decimal? BestBidPrice { get; set; }

   /// <summary>
   /// Лучшая цена продаж
   /// </summary>
   [DataMember(Name = "a")]
   [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
   public decimal? BestAskPrice { get; set; }
}
