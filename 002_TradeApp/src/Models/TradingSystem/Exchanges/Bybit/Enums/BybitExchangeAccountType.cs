/*
 * Bybit account mode: Classic (0) or Unified (1).
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

public enum BybitExchangeAccountType
{
    Classic = 0,
    Unified = 1
}
