/*
 * Pairs a symbol hash with an untyped argument object for a watchlist socket subscription.
 */
#nullable enable
namespace TradeApp.Models.TradingSystem;

internal readonly struct WatchlistSocketSubscriptionArgs
{
	public WatchlistSocketSubscriptionArgs(int symbolHash, object args)
	{
		SymbolHash = symbolHash;
		Args       = args;
	}

	public int SymbolHash { get; init; }

	public object Args { get; init; }
}
