/*
 * Numbering differs from the exchange enums: GTC is 0 here but 2 in BinanceTimeInForce.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum TimeInForce
{
    GTC = 0,
    FOK = 1,
    GTX = 2,
    IOC = 3,
}
