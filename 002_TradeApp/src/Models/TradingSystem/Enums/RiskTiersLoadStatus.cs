/*
 * Outcome of loading risk tiers. Loaded is 0, so default(T) reads as Loaded, not Failed.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum RiskTiersLoadStatus
{
    Loaded = 0, Failed = 1
}
