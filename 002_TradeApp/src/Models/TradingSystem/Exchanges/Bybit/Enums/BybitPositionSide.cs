/*
 * Bybit position side. None is 2, so the default value 0 reads as Buy.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
enum BybitPositionSide
{
    Buy = 0,
    Sell = 1,
    None = 2,
}
