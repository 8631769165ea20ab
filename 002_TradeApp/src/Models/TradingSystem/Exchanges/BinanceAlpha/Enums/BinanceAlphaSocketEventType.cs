/*
 * Socket event kinds; Unknown is the zero default.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;

internal enum BinanceAlphaSocketEventType
{
   Unknown,
   tickerList,
   depthUpdate,
   kline,
   bookTicker,
   /// <summary>
   /// Identifiers cannot start with a digit, so DataMember supplies the wire name.
   /// </summary>
   [DataMember(Name = "24hrMiniTicker")]
   _24hrMiniTicker,
   [DataMember(Name = "24hrTicker")]
   _24hrTicker,
   trade
}
