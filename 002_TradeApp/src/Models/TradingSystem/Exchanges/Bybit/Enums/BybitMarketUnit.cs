/*
 * Unit of a market quantity: baseCoin (0) or quoteCoin (1).
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

public enum BybitMarketUnit
{
    baseCoin = 0,
    quoteCoin = 1
}
