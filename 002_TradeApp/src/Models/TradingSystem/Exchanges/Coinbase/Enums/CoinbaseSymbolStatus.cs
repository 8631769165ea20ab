/*
 * Coinbase symbol trading states, mixing lowercase and uppercase member names.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;

public enum CoinbaseSymbolStatus
{
    online,
    STANDARD,
    offline,
    @internal,
    delisted,
    PRE_LAUNCH
}
