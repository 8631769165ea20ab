/*
 * Book side of a Coinbase level: bid or ask. Unknown is 0.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;

public enum CoinbaseOrderBoodSide
{
    Unknown = 0,
    bid = 1,
    ask = 2
}
