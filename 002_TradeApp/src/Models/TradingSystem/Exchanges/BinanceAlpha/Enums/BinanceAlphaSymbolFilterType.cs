/*
 * BinanceAlpha filter kinds. All four match BinanceSymbolFilterType values 0 to 3.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;

enum BinanceAlphaSymbolFilterType
{
    PRICE_FILTER = 0,
    PERCENT_PRICE = 1,
    LOT_SIZE = 2,
    MARKET_LOT_SIZE = 3,
}
