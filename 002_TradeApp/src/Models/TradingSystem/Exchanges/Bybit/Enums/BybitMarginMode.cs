/*
 * Names three margin modes: regular, portfolio and isolated margin.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums
{
  internal enum BybitMarginMode
  {
    REGULAR_MARGIN,
    PORTFOLIO_MARGIN,
    ISOLATED_MARGIN
  }
}
