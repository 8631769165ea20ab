/*
 * Converts Aster spot and futures order books into AsterOrderBookUpdate values, both REST
 * snapshots and socket diff messages. REST snapshots carry only LastUpdateId and set IsSnapshot to
 * true. Socket messages carry FirstUpdateId, LastUpdateId and LastInStreamUpdateId, and leave
 * IsSnapshot at its default. Every bid and ask list passes through ToOrderBookEntries. That method
 * converts each price and quantity with NumericUtility.ToScaled, using the symbol's tick and step
 * counts.
 */
using System;
using System.Buffers.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using SpanJson;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System.Net.Http;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Json;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using System.Net.Http.Headers;
using MessagePack;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers
{
	/// <summary />
	internal static class AsterOrderBookMapper
	{
		/// <summary />
		public static OrderBookUpdate ToOrderBookUpdate(this AsterSpotOrderBook asterOrderbook, Symbol symbol)
		{
			// REST spot snapshot: no first or in-stream ids are set, so those fields keep their
			// defaults.
			return new AsterOrderBookUpdate
			{
				LastUpdateId = asterOrderbook.LastUpdateId,
				Bids = asterOrderbook.Bids.ToOrderBookEntries(symbol),
				Asks = asterOrderbook.Asks.ToOrderBookEntries(symbol),
				IsSnapshot = true
			};
		}

		/// <summary />
		public static OrderBookUpdate ToOrderBookUpdate(this AsterSpotOrderBookMessage asterOrderbook, Symbol symbol)
		{
			// Spot diff message: all three sequence ids are copied so a consumer can check the
			// update's place in the stream.
			return new AsterOrderBookUpdate
			{
				FirstUpdateId = asterOrderbook.FirstUpdateId,
				LastUpdateId = asterOrderbook.LastUpdateId,
				LastInStreamUpdateId = asterOrderbook.LastInStreamUpdateId,
				Bids = asterOrderbook.Bids.ToOrderBookEntries(symbol),
				Asks = asterOrderbook.Asks.ToOrderBookEntries(symbol),
			};
		}

		/// <summary />
		public static OrderBookUpdate ToOrderBookUpdate(this AsterFuturesOrderBookMessage asterOrderbook, Symbol symbol)
		{
			// Same mapping as the spot message, applied to the futures message type.
			return new AsterOrderBookUpdate
			{
				FirstUpdateId = asterOrderbook.FirstUpdateId,
				LastUpdateId = asterOrderbook.LastUpdateId,
				LastInStreamUpdateId = asterOrderbook.LastInStreamUpdateId,
				Bids = asterOrderbook.Bids.ToOrderBookEntries(symbol),
				Asks = asterOrderbook.Asks.ToOrderBookEntries(symbol),
			};
		}

		/// <summary />
		public static OrderBookUpdate ToOrderBookUpdate(this AsterFuturesOrderBook asterOrderbook, Symbol symbol)
		{
			// Same as the spot snapshot, applied to the futures REST book.
			return new AsterOrderBookUpdate
			{
				LastUpdateId = asterOrderbook.LastUpdateId,
				Bids = asterOrderbook.Bids.ToOrderBookEntries(symbol),
				Asks = asterOrderbook.Asks.ToOrderBookEntries(symbol),
				IsSnapshot = true
			};
		}

		/// <summary>
		/// Shared by all four mappings, so bids and asks always use the same scaling rules for a
		/// given symbol.
		/// </summary>
		private static OrderBookEntry[] ToOrderBookEntries(this System.Collections.Generic.List<RawDecimalOrderBookEntry>? data, Symbol symbol)
		{
			// A null list and an empty list are handled alike, so callers never receive a null
			// side.
			if (data == null || data.Count == 0)
			{
				// Array.Empty returns a cached shared instance, so empty sides cost no allocation.
				return System.Array.Empty<OrderBookEntry>();
			}

			// The output has the same length and order as the input, with index i mapping to index
			// i.
			var result = new OrderBookEntry[data.Count];

			for (var i = 0; i < data.Count; i++)
			{
				var x = data[i];
				// Price is converted with the symbol's TickSizeCount and quantity with its
				// StepSizeCount, so the two use different precisions.
				result[i] = new OrderBookEntry(
					Braroro.Utils.NumericUtility.ToScaled(x.Price, symbol.TickSizeCount), 
					Braroro.Utils.NumericUtility.ToScaled(x.Quantity, symbol.StepSizeCount)
				);
			}

			return result;
		}
	}
}
