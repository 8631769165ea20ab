/*
 * DomRange is the base for the bid and ask price buckets in the order book view. Each bucket keeps
 * per-level volumes keyed by an offset that the subclass computes, along with running totals in
 * units and money. UpdateVolume keeps those totals in step as levels change. UpdateVisibleVolume
 * recomputes the subset of volume visible relative to the last price, which SelectQuoteRange uses
 * when the book is crossed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;


namespace TradeApp.ViewModels.Docking.Documents
{
	internal abstract class DomRange
	{
		/// <summary>
		/// Holds only levels with nonzero volume. Keys are offsets from StartPrice in the range
		/// from 0 up to, but not including, Scale.
		/// </summary>
		private readonly Dictionary<long, long> volumesByVisibleLongIndexes = new();

		protected abstract long CalculateIndex(long price);

		protected DomRange(long startPrice, long scale)
		{
			StartPrice = startPrice;
			Scale = scale;
			Volume = 0;
			VolumeVoluneInMoney = 0;
		}

		public long StartPrice { get; init; }
		public string PriceStr { get; set; }
		public long Scale { get; init; }
		public long Volume { get; set; }

		public System.Int128 VolumeVoluneInMoney { get; set; }
		public long CrossVisibleVolume { get; set; }
		public System.Int128 CrossVisibleVolumeVoluneInMoney { get; set; }

		internal static DomRange SelectQuoteRange(BidRange bid, AskRange ask, bool isOrderbookCrossed, bool preferLargerVisibleVolume = false)
		{
			// A crossed book normally prefers the bid. With preferLargerVisibleVolume set, the ask
			// wins instead when its visible volume is larger, or when there is no bid. The method
			// returns null when neither side has volume.
			if (isOrderbookCrossed && preferLargerVisibleVolume && ask is { CrossVisibleVolume: > 0 } && (bid is null || ask.CrossVisibleVolume > bid.CrossVisibleVolume))
				return ask;
			if (bid != null && (isOrderbookCrossed ? bid.CrossVisibleVolume : bid.Volume) > 0)
				return bid;
			return ask != null && (isOrderbookCrossed ? ask.CrossVisibleVolume : ask.Volume) > 0 ? ask : null;
		}

		/// <summary>
		/// Only Kucoin ranges report a side; every other exchange gets null.
		/// </summary>
		internal OrderSide? GetVolumeSide(ExchangeType exchange) => exchange == ExchangeType.Kucoin
			? this is BidRange ? OrderSide.Buy : OrderSide.Sell
			: null;

		internal void UpdateVolume(long price, long volume, Symbol symbol)
		{
			long index = CalculateIndex(price);
			// Prices whose offset falls outside the range are ignored.
			if (index < 0 || index >= Scale)
				return;

			if (volume < 1)
				volume = 0;

			ref long currentVolume = ref CollectionsMarshal.GetValueRefOrAddDefault(volumesByVisibleLongIndexes, index, out bool existed);
			long oldVolume = existed ? currentVolume : 0;
			// The totals move by the difference from the stored level: old 5, new 3 gives -2. The
			// checked Int128 money sum throws on overflow.
			long delta = volume - oldVolume;
			if (delta != 0)
			{
				Volume += delta;
				VolumeVoluneInMoney = checked(VolumeVoluneInMoney + Symbol.GetMoney128(delta, price));
			}

			// The lookup above adds an entry, so a zero volume must remove it to keep only nonzero
			// levels.
			if (volume == 0)
				volumesByVisibleLongIndexes.Remove(index);
			else
				volumesByVisibleLongIndexes[index] = volume;
		}

		internal bool TryGetVolumeAtOffset(long offset, out long volume) => volumesByVisibleLongIndexes.TryGetValue(offset, out volume);

		internal IEnumerable<KeyValuePair<long, long>> EnumerateVolumes() => volumesByVisibleLongIndexes;

		internal bool UpdateVisibleVolume(long lastPrice, bool isBid, Symbol symbol, bool hideWithoutPrice = false)
		{
			long oldVisibleVolume = CrossVisibleVolume;
			System.Int128 oldVisibleMoney = CrossVisibleVolumeVoluneInMoney;

			// Kucoin visible totals simply mirror the full totals.
			if (symbol.Exchange == ExchangeType.Kucoin)
			{
				CrossVisibleVolume = Volume;
				CrossVisibleVolumeVoluneInMoney = VolumeVoluneInMoney;
				return oldVisibleVolume != CrossVisibleVolume || oldVisibleMoney != CrossVisibleVolumeVoluneInMoney;
			}

			// With no last price, the visible totals copy the full totals. With hideWithoutPrice
			// set, they are zeroed instead, and a negative price counts as missing.
			if (lastPrice == 0 || (hideWithoutPrice && lastPrice < 0))
			{
				CrossVisibleVolume = hideWithoutPrice ? 0 : Volume;
				CrossVisibleVolumeVoluneInMoney = hideWithoutPrice ? 0 : VolumeVoluneInMoney;
				return oldVisibleVolume != CrossVisibleVolume || oldVisibleMoney != CrossVisibleVolumeVoluneInMoney;
			}

			CrossVisibleVolume = 0;
			CrossVisibleVolumeVoluneInMoney = 0;
			foreach (var (relIndex, volume) in volumesByVisibleLongIndexes)
			{
				// Bid levels lie above StartPrice and ask levels lie below it.
				long pricePoint = isBid ? StartPrice + relIndex : StartPrice - relIndex;
				bool isVisible = symbol.Exchange == ExchangeType.BinanceAlpha
					? TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData.BinanceAlphaSpotOrderBook.IsVisibleAlphaQuote(isBid, pricePoint, lastPrice)
					: OrderBook.IsVisibleQuote(isBid, pricePoint, lastPrice);
				if (isVisible)
				{
					CrossVisibleVolume += volume;
					CrossVisibleVolumeVoluneInMoney = checked(CrossVisibleVolumeVoluneInMoney + Symbol.GetMoney128(volume, pricePoint));
				}
			}
			// Returns true when either visible total changed, so callers can skip redraws.
			return oldVisibleVolume != CrossVisibleVolume || oldVisibleMoney != CrossVisibleVolumeVoluneInMoney;
		}
	}
}
