/*
 * Four contract kinds that combine inverse or linear with perpetual or futures.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitContractType
{
    InversePerpetual,
    LinearPerpetual,
    LinearFutures,
    InverseFutures
}
