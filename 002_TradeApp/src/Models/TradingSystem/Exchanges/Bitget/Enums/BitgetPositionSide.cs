/*
 * Bitget position side. The @ prefix lets the C# keywords long and short serve as member names.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
enum BitgetPositionSide
{
    @long = 0,
    @short = 1
}
