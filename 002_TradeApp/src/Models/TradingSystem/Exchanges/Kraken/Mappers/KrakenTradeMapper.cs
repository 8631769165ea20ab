/*
 * Converts Kraken spot and futures trades, from both REST responses and socket messages, into the
 * app's Tick, and socket ticker messages into Ticker. Prices and quantities go through the
 * symbol's GetLongPrice and GetLongQuantity before being stored. Every ticker is marked as a
 * Snapshot update.
 */
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;

internal static class KrakenTradeMapper
{
	/// <summary>
	/// Any side other than buy is recorded as Sell, including values this enum may add later.
	/// </summary>
	public static Tick ToTick(this KrakenSpotTrade kraken, Symbol symbol)
	{
		return new Tick(
				symbol,
				symbol.GetLongPrice(kraken.Price),
				symbol.GetLongQuantity(kraken.Quantity),
				kraken.Timestamp,
				kraken.Side == KrakenOrderSide.buy ? OrderSide.Buy : OrderSide.Sell
		);
	}
	
	/// <summary>
	/// This returns null when the REST futures trade lacks a timestamp or quantity, so callers must
	/// skip null results instead of building partial ticks.
	/// </summary>
	public static Tick? ToTick(this KrakenFuturesTrade kraken, Symbol symbol)
	{
		if (!kraken.Timestamp.HasValue || !kraken.Quantity.HasValue) return null;
		
		return new Tick(
			symbol,
			symbol.GetLongPrice(kraken.Price),
			symbol.GetLongQuantity(kraken.Quantity.Value),
			kraken.Timestamp.Value,
			kraken.Side == KrakenOrderSide.buy ? OrderSide.Buy : OrderSide.Sell
		);
	}
	
	public static Tick ToTick(this KrakenSpotTradeMessage kraken, Symbol symbol)
	{
		return new Tick(
			symbol,
			symbol.GetLongPrice(kraken.Price),
			symbol.GetLongQuantity(kraken.Quantity),
			kraken.Timestamp,
			kraken.Side == KrakenOrderSide.buy ? OrderSide.Buy : OrderSide.Sell
		);
	}
	
	public static Tick ToTick(this KrakenFuturesTradeMessage kraken, Symbol symbol)
	{
		return new Tick(
			symbol,
			symbol.GetLongPrice(kraken.Price),
			symbol.GetLongQuantity(kraken.Quantity),
			kraken.Timestamp,
			kraken.Side == KrakenOrderSide.buy ? OrderSide.Buy : OrderSide.Sell
		);
	}

	/// <summary>
	/// Turnover is derived as volume times last price, for example 10 × 50,000 = 500,000. Best bid
	/// and ask are passed through without GetLongPrice.
	/// </summary>
	public static Ticker ToTicker(this KrakenSpotTickerMessage krakenTicker, Symbol symbol)
	{
		return new Ticker(
				symbol,
				symbol.GetLongPrice(krakenTicker.LastPrice),
				Turnover: krakenTicker.Volume * krakenTicker.LastPrice,
				PriceChangePercent: krakenTicker.PriceChangePercentage,
				BestBid: krakenTicker.BestBidPrice,
				BestAsk: krakenTicker.BestAskPrice,
				UpdateType: UpdateType.Snapshot
		);
	}

	/// <summary>
	/// Unlike spot, turnover here is the quote volume reported by the exchange, and the change is
	/// the 24-hour percentage.
	/// </summary>
	public static Ticker ToTicker(this KrakenFuturesTickerMessage krakenTicker, Symbol symbol)
	{
		return new Ticker(
			symbol,
			symbol.GetLongPrice(krakenTicker.LastPrice),
			Turnover: krakenTicker.VolumeQuote,
			PriceChangePercent: krakenTicker.ChangePercentage24h,
			BestBid: krakenTicker.BestBidPrice,
			BestAsk: krakenTicker.BestAskPrice,
			UpdateType: UpdateType.Snapshot
		);
	}
}
