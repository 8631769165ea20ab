/*
 * Names four trading states of a pair, from untradable through buyable and sellable to tradable.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums
{
  internal enum GateIoPairStatus
  {
    untradable,
    buyable,
    sellable,
    tradable
  }
}
