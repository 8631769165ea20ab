/*
 * Kraken candle intervals counted in minutes, for example Hour4 = 240 and Days15 = 21600.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

public enum KrakenKlineIntervalType 
{
    Minute1 = 1, 
    Minute5 = 5,
    Minute15 = 15,
    Minute30 = 30, 
    Hour1 = 60, 
    Hour4 = 240, 
    Day1 = 1440, 
    Week1 = 10080, 
    Days15 = 21600
}
