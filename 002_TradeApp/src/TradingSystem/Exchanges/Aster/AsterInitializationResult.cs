/*
 * Carries an initialization outcome flag and whether trading is allowed.
 */
namespace TradeApp.TradingSystem.Exchanges.Aster
{
	internal sealed record AsterInitializationResult(bool Result, bool CanTrade);
}
