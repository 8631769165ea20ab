/*
 * Names the reasons an account update can carry, from deposits and withdrawals to funding fees,
 * margin and asset transfers, options fees and coin swaps.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums
{
  internal enum BinanceAccountUpdateReason
  {
    DEPOSIT,
    WITHDRAW,
    ORDER,
    FUNDING_FEE,
    WITHDRAW_REJECT,
    ADJUSTMENT,
    INSURANCE_CLEAR,
    ADMIN_DEPOSIT,
    ADMIN_WITHDRAW,
    MARGIN_TRANSFER,
    MARGIN_TYPE_CHANGE,
    ASSET_TRANSFER,
    OPTIONS_PREMIUM_FEE,
    OPTIONS_SETTLE_PROFIT,
    COIN_SWAP_WITHDRAW,
    COIN_SWAP_DEPOSIT
  }
}
