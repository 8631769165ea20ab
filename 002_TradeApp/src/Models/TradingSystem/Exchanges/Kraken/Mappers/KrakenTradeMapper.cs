using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;

/// <summary>
/// Converts trade and ticker payloads into Tick and Ticker, scaling price and quantity through the
/// symbol's long conversions.
/// </summary>
internal static class KrakenTradeMapper
{
	public static Tick ToTick(this KrakenSpotTrade kraken, Symbol symbol)
	{
		return new Tick(
				symbol: symbol,
				longPrice: symbol.GetLongPrice(kraken.Price),
				longQuantity: symbol.GetLongQuantity(kraken.Quantity),
				date: kraken.Timestamp,
				side: kraken.Side == KrakenTradeSide.Buy ? OrderSide.Buy : OrderSide.Sell
		);
	}
	
	/// <summary>
	/// Returns null instead of guessing when the trade has no timestamp or quantity.
	/// </summary>
	public static Tick? ToTick(this KrakenFuturesTrade kraken, Symbol symbol)
	{
		if (!kraken.Timestamp.HasValue || !kraken.Quantity.HasValue) return null;
		
		return new Tick(
			symbol: symbol,
			longPrice: symbol.GetLongPrice(kraken.Price),
			longQuantity: symbol.GetLongQuantity(kraken.Quantity.Value),
			date: kraken.Timestamp.Value,
			side: kraken.Side == KrakenTradeSide.Buy ? OrderSide.Buy : OrderSide.Sell
		);
	}
	
	public static Tick ToTick(this KrakenSpotTradeMessage kraken, Symbol symbol)
	{
		return new Tick(
			symbol: symbol,
			longPrice: symbol.GetLongPrice(kraken.Price),
			longQuantity: symbol.GetLongQuantity(kraken.Quantity),
			date: kraken.Timestamp,
			side: kraken.Side == KrakenTradeSide.Buy ? OrderSide.Buy : OrderSide.Sell
		);
	}
	
	public static Tick ToTick(this KrakenFuturesTradeMessage kraken, Symbol symbol)
	{
		return new Tick(
			symbol: symbol,
			longPrice: symbol.GetLongPrice(kraken.Price),
			longQuantity: symbol.GetLongQuantity(kraken.Quantity),
			date: kraken.Timestamp,
			side: kraken.Side == KrakenTradeSide.Buy ? OrderSide.Buy : OrderSide.Sell
		);
	}

	public static Ticker ToTicker(this KrakenSpotTickerMessage krakenTicker, Symbol symbol)
	{
		return new Ticker(
				symbol,
				lastPrice: symbol.GetLongPrice(krakenTicker.LastPrice),
				turnover: krakenTicker.Volume * krakenTicker.LastPrice,
				priceChangePercentage: krakenTicker.PriceChangePercentage,
				bestBidPrice: krakenTicker.BestBidPrice,
				bestAskPrice: krakenTicker.BestAskPrice,
				updateType: UpdateType.Snapshot
		);
	}

	public static Ticker ToTicker(this KrakenFuturesTickerMessage krakenTicker, Symbol symbol)
	{
		return new Ticker(
			symbol,
			lastPrice: symbol.GetLongPrice(krakenTicker.LastPrice),
			turnover: krakenTicker.VolumeQuote,
			priceChangePercentage: krakenTicker.ChangePercentage24h,
			bestBidPrice: krakenTicker.BestBidPrice,
			bestAskPrice: krakenTicker.BestAskPrice,
			updateType: UpdateType.Snapshot
		);
	}
}
