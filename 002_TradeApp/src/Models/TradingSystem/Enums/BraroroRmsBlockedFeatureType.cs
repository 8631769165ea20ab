/*
 * Feature kinds that can be blocked, named in snake_case, implicitly numbered 0 to 4.
 */
namespace TradeApp.Models.TradingSystem.Enums;



enum BraroroRmsBlockedFeatureType
{
    trading,
    withdraws,
    cross_exchange_transfer,
    api_keys,
    conversion
}
