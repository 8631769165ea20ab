namespace TradeApp.TradingSystem.Braroro.OpenInterest;

/// <summary>
/// OI candle with dual quote series: coin (base/human-readable) and USDT.
/// Client picks display currency via <see cref="BraroroSettings.MonetaryCurrency"/>,
/// same scheme as candles/liquidations. Coin series uses Bybit's openInterest
/// field; USDT series uses openInterestValue (real mark-price value), which
/// tracks leveraged-notional shifts between coin and USDT.
/// </summary>
public readonly record struct OiCandle(
	long StartTime,
	double OpenCoin,
	double HighCoin,
	double LowCoin,
	double CloseCoin,
	double OpenUsdt,
	double HighUsdt,
	double LowUsdt,
	double CloseUsdt,
	bool IsClosed
);
