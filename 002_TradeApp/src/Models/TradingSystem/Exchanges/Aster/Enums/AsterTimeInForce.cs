/*
 * Aster time in force. Unknown is 0, then IOC is 1 up through HIDDEN at 6.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

enum AsterTimeInForce
{
    Unknown = 0,
    IOC = 1,
    GTC = 2,
    FOK = 3,
    GTX = 4,
    RPI = 5,
    HIDDEN = 6
}
