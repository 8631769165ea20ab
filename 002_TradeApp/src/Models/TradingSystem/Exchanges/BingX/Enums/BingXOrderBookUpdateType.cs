
/*
 * Kind of BingX order book message: all or update. Unknown is 0.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;

public enum BingXOrderBookUpdateType
{
    Unknown = 0,
    all = 1,
    update = 2
}
