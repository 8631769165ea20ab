/*
 * Turns a REST kline response into the app's KlineData, making one Kline per raw entry in the same
 * order. Each candle is marked closed by comparing its close time with the current UTC time in
 * milliseconds. That time is read once before the loop. The raw close time is used only for that
 * check and is not copied onto the Kline.
 */
using System;
using System.Buffers.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System.Net.Http;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Json;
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
	internal static class AsterKlineMapper
	{
		/// <summary />
		public static KlineData ToKlines(this TradeApp.Models.TradingSystem.Exchanges.Aster.REST.AsterKlineData asterKlines)
		{
			// Capacity is preset to the input count because exactly one Kline is added per raw
			// entry.
			var klines = new System.Collections.Generic.List<Kline>(asterKlines.KlineData.Count);
			// Read once so every candle in the batch is judged against the same instant.
			var now = Braroro.Utils.DateTimeUtility.ConvertToMilliseconds(new System.Nullable<System.DateTime>(System.DateTime.UtcNow));

			foreach (var rawKline in asterKlines.KlineData)
			{
				// IsClosed uses strict less-than: with now at 1001, a CloseTime of 1000 is closed,
				// but a CloseTime of 1001 is still open.
				var kline = new Kline
				{
					StartTime = rawKline.OpenTime,
					OpenPrice = rawKline.Open,
					HighPrice = rawKline.High,
					LowPrice = rawKline.Low,
					ClosePrice = rawKline.Close,
					IsClosed = rawKline.CloseTime < now,
					Volume = rawKline.Volume
				};

				klines.Add(kline);
			}

			// The list is handed over as built, in input order.
			return new KlineData
			{
				Klines = klines
			};
		}
	}
}
