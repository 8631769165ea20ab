/*
 * Two mark types; the @ lets the keyword internal serve as a member name.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

enum GateIoMarkType
{
    @internal,
    index,
}
