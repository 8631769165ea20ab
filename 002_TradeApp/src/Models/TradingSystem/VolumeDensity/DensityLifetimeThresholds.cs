/*
 * Picks a default density threshold for an exchange and symbol type. ExchangeTypeUtility first
 * maps the exchange to a code, then a fixed table keyed by code and symbol type gives the amount.
 * A result of zero means there is no default.
 */
using Braroro.Enums;
using Braroro.Utils;





namespace TradeApp.Models.TradingSystem.VolumeDensity;

internal static class DensityLifetimeThresholds
{
	internal static bool TryGetDefault(ExchangeType exchangeType, SymbolType symbolType, out decimal threshold)
	{
		// An exchange without a density lifetime code yields false with a zero threshold.
		if (!ExchangeTypeUtility.TryGetDensityLifetime(exchangeType, out string? exchangeCode))
		{
			threshold = decimal.Zero;
			return false;
		}

		// For example, ("gate", Spot) gives 5_000m, while a code or symbol type missing from the
		// table gives zero.
		threshold = (exchangeCode, symbolType) switch
		{
			("bybit", SymbolType.Future)    => 20_000m,
			("bybit", SymbolType.Spot)      => 10_000m,
			("binance", SymbolType.Future)  => 20_000m,
			("binance", SymbolType.Spot)    => 20_000m,
			("okx", SymbolType.Future)      => 10_000m,
			("okx", SymbolType.Spot)        => 10_000m,
			("gate", SymbolType.Future)     => 10_000m,
			("gate", SymbolType.Spot)       => 5_000m,
			("mexc", SymbolType.Future)     => 5_000m,
			("mexc", SymbolType.Spot)       => 5_000m,
			("bitget", SymbolType.Future)   => 5_000m,
			("bitget", SymbolType.Spot)     => 5_000m,
			_                               => decimal.Zero,
		};

		// A zero from the table also returns false, so callers see the same result for an unknown
		// code and an unlisted pair.
		return threshold > decimal.Zero;
	}

	/// <summary>
	/// Turns the try-pattern into a single value: the threshold, or zero when TryGetDefault returns
	/// false.
	/// </summary>
	internal static decimal GetDefaultOrZero(ExchangeType exchangeType, SymbolType symbolType)
	{
		return TryGetDefault(exchangeType, symbolType, out decimal threshold)
			? threshold
			: decimal.Zero;
	}
}
