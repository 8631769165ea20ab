
/*
 * Bybit regional zone. Worldwide is 0, the type's default value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitLocationZone
{
    Worldwide = 0,
    Netherlands = 1,
    Turkey = 2,
    Kazakhstan = 3,
    Georgia = 4,
    Are = 5,
    Indonesia = 6,
    Japan = 7,
    Argentina = 8
}
