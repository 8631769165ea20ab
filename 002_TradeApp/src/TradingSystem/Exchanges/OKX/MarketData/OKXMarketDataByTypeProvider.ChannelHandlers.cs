/*
 * Turns raw UTF-8 OKX websocket payloads for one symbol type into updates on the Symbol objects
 * held in storage, covering funding rates, mark prices, listing status, order books, trades and
 * tickers. Most handlers first deserialize the span into an OKXSocketUpdate envelope, log the raw
 * text when that yields null, and return quietly when its Data array is null. The order book
 * handler also applies stashed extra updates, routes snapshots through a forced update and samples
 * latency behind a warm-up window. Open and close events set Status and raise the provider's
 * events, while closed, error and timeout sockets all go to DisconnectSocket.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

internal sealed partial class OKXMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, IBusSender
{
	#region Private Methods

	// Future and swap fundingRate
	private void HandleFundingInfoMessage(ReadOnlySpan<byte> data)
	{
		// One envelope can carry several instruments, so each entry is looked up in storage by its
		// own instrument id.
		OKXSocketUpdate<OKXFundingRateMessage[]>? result = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXFundingRateMessage[]>>(data);

		if (result is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, [$"OKX{SymbolType}FundingRateMessage", Encoding.UTF8.GetString(data)]);

			return;
		}

		if (result.Data is null)
		{
			return;
		}

		foreach (OKXFundingRateMessage message in result.Data)
		{
			// Entries missing either the rate or the next funding time are skipped rather than
			// partly applied.
			if ((message.FundingRate.HasValue) && message.NextFundingTime.HasValue)
			{
				Symbol? symbol = Storage[message.IntrumentId, SymbolType];

				// Subtracting TimeSyncer.OffsetMs moves the exchange timestamp onto the local
				// clock, the inverse of the latency sum below: a next funding time of 1000000 with
				// an offset of 250 is passed on as 999750.
				symbol?.OnFundingInfoUpdate(message.FundingRate.Value, message.NextFundingTime.Value - TimeSyncer.OffsetMs);
			}
		}
	}

	// Future and swap markPrice
	private void HandleMarkPriceMessage(ReadOnlySpan<byte> data)
	{
		OKXSocketUpdate<OKXMarkPriceMessage[]>? result = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXMarkPriceMessage[]>>(data);

		if (result is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, [$"OKX{SymbolType}MarkPriceMessage", Encoding.UTF8.GetString(data)]);

			return;
		}

		if (result.Data is null)
		{
			return;
		}

		foreach (OKXMarkPriceMessage message in result.Data)
		{
			if (message.MarkPrice.HasValue)
			{
				Symbol? symbol = Storage[message.InstrumentId, SymbolType];

				// The decimal mark price is converted with the symbol's own GetLongPrice;
				// instruments not in storage give null and are skipped.
				symbol?.OnMarkPriceUpdate(symbol.GetLongPrice(message.MarkPrice.Value));
			}
		}
	}

	// Future and swap listing
	private void HandleStatusMessage(ReadOnlySpan<byte> data)
	{
		// When no channel name can be read, the payload is dropped before deserialization and
		// nothing is logged.
		ReadOnlySpan<byte> channel = OKXMarketDataProviderHelper.ExtractChannelName(data);

		if (channel.IsEmpty)
		{
			return;
		}

		// Status payloads reuse the OKXTrade shape; only its Symbol field is read here.
		OKXSocketUpdate<OKXTrade[]>? result = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXTrade[]>>(data);

		if (result is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, [$"OKX{SymbolType}TradeMessage", Encoding.UTF8.GetString(data)]);

			return;
		}

		if (result.Data is null)
		{
			return;
		}

		// Two passes (count → fill) so we avoid a LINQ allocation chain on the hot listing path.
		int count = 0;
		// The first pass counts stored instruments so the array is sized exactly and has no empty
		// slots for AddRange.
		foreach (OKXTrade message in result.Data)
		{
			if (Storage[message.Symbol, SymbolType] is not null)
			{
				count++;
			}
		}

		if (count == 0)
		{
			return;
		}

		Symbol[] symbols = new Symbol[count];
		int index = 0;

		foreach (OKXTrade message in result.Data)
		{
			Symbol? original = Storage[message.Symbol, SymbolType];

			if (original is not null)
			{
				// Once an instrument reports in, its listing subscription is no longer needed.
				UnsubscribeListing(original);

				// A fresh Symbol with the same name, exchange and type is passed to original.Map
				// and marked Trading, and that new object, not the original, goes into storage.
				Symbol symbol = new Symbol(original.Name, original.Exchange, original.Type);

				original.Map(symbol);

				symbol.Status = TradeStatus.Trading;

				symbols[index++] = symbol;
			}
		}

		// Modify mode inserts the new objects over the entries already stored for these
		// instruments.
		Storage.AddRange(symbols, SymbolType, SymbolsStorageInsertMode.Modify);
	}

	private void HandleOrderBookMessage(Symbol symbol, ReadOnlySpan<byte> data, long receivedAt)
	{
		OKXSocketUpdate<OKXOrderBookMessage[]>? result = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXOrderBookMessage[]>>(data);

		if (result is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, [$"OKX{SymbolType}OrderBookMessage", Encoding.UTF8.GetString(data)]);

			return;
		}

		if ((result.Data is null) || (result.Data.Length == 0))
		{
			return;
		}

		// The action value is read once from the raw bytes and applies to every entry in the
		// batch.
		ReadOnlySpan<byte> actionValue = OKXMarketDataProviderHelper.ExtractActionValue(data);

		foreach (OKXOrderBookMessage message in result.Data)
		{
			OrderBookUpdate? update = OKXOrderBookMapper.ToOrderBookUpdate(message, symbol);

			if (update is null)
			{
				// This returns instead of continuing, so one entry that fails to map stops the
				// rest of the batch.
				return;
			}

			// Any update the order book is holding for this sequence id is applied first, stamped
			// with that id; a missing sequence id is looked up as 0.
			OKXOrderBookUpdate? extra = ((OKXOrderBook)symbol.OrderBook).TakeExtraUpdate(message.SequenceId.GetValueOrDefault());

			if (extra is not null)
			{
				extra.LastUpdateId = message.SequenceId.GetValueOrDefault();

				symbol.OnOrderBookUpdate(extra);
			}

			if (actionValue.StartsWith(OKXConsts.SnapshotActionBytes))
			{
				// A snapshot restarts order book processing and is sent through the forced path
				// with IsSnapshot set.
				symbol.OrderBook.RestartProcess(true);

				update.IsSnapshot = true;

				symbol.OnForceOrderBookUpdate(update);
			}
			else
			{
				symbol.OnOrderBookUpdate(update);
			}

			if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
			{
				// Latency is local receive time moved to exchange time minus the message
				// timestamp: receivedAt 1000, offset 50, timestamp 1020 gives 30 ms. Zero or
				// negative results are not sampled.
				long latencyMs = receivedAt + TimeSyncer.OffsetMs - message.Timestamp;

				if (latencyMs > 0)
				{
					PingHandler.AddMarketSample(symbol, latencyMs);

					if (symbol.IsPingWarmedUp)
					{
						// After warm-up, UI ping pushes are throttled to one per 300 ms per
						// symbol.
						if (receivedAt - symbol.LastPingUIUpdate >= 300)
						{
							TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);

							symbol.LastPingUIUpdate = receivedAt;
						}
					}
					else if (receivedAt - symbol.LastPingUIUpdate >= 5000)
					{
						// The first qualifying message only starts the 5000 ms warm-up window;
						// later entries in the same batch are still processed.
						if (symbol.LastPingUIUpdate == 0)
						{
							symbol.LastPingUIUpdate = receivedAt;

							continue;
						}

						// Samples are still recorded during warm-up; with a first qualifying
						// message at 10000 ms, the first one at or after 15000 ms marks the symbol
						// warmed up.
						symbol.IsPingWarmedUp = true;
					}
				}
			}
		}
	}

	// Future and swap trade
	private void HandleTradesMessage(ReadOnlySpan<byte> data)
	{
		OKXSocketUpdate<OKXTrade[]>? result = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXTrade[]>>(data);

		if (result is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, [$"OKX{SymbolType}TradeMessage", Encoding.UTF8.GetString(data)]);

			return;
		}

		if ((result.Data is null) || (result.Data.Length == 0))
		{
			return;
		}

		// The symbol is resolved from the first entry only, through the exchange's storage, and
		// every tick in the batch is applied to it.
		Symbol? symbol = Exchange.SymbolStorage[result.Data[0].Symbol, SymbolType];

		if (symbol is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, result.Data[0]);

			return;
		}

		foreach (OKXTrade message in result.Data)
		{
			// Entries the mapper cannot turn into a tick are skipped.
			if (OKXTradeMapper.ToTick(message, symbol) is { } tick)
			{
				symbol.OnTickUpdate(tick);
			}
		}
	}

	// Future and swap ticker
	private void HandleTickerMessage(ReadOnlySpan<byte> data)
	{
		OKXSocketUpdate<OKXTicker[]>? result = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketUpdate<OKXTicker[]>>(data);

		if (result is null)
		{
			ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, [$"OKX{SymbolType}TickerMessage", Encoding.UTF8.GetString(data)]);

			return;
		}

		if (result.Data is null)
		{
			return;
		}

		foreach (OKXTicker message in result.Data)
		{
			// The mapper resolves the symbol itself from the exchange and symbol type; null
			// results, such as unknown instruments, are skipped.
			Ticker? ticker = OKXTradeMapper.ToTicker(message, Exchange, SymbolType);

			if (ticker is not null)
			{
				ticker.Value.Symbol.OnTickersUpdate(ticker.Value);
			}
		}
	}

	private void HandleOpen()
	{
		Status = ConnectionStatus.Connected;

		OnConnect?.Invoke(this, EventArgs.Empty);
	}

	private void HandleClose()
	{
		Status = ConnectionStatus.Disconnected;

		OnDisconnect?.Invoke(this, EventArgs.Empty);
	}

	#endregion

	private void HandleConnectionStatusChanged(object? sender, ConnectionStatus e)
	{
		// The socket's original sender is passed through unchanged.
		OnSocketStatusChanged?.Invoke(sender, e);
	}

	private OKXRestService CreateRestService()
	{
		try
		{
			// A preset handler stays open when the client is disposed, for the region probes and REST
			// services of later connects and of the other symbol type's provider, which share it;
			// without one, the client is built from the proxy settings.
			HttpClient httpClient = _restHandler is not null
				? new HttpClient(_restHandler, disposeHandler: false)
				: HttpUtility.SetupSecurityProtocol(Proxy?.ConvertToHTTPProxy(), null);

			// The last argument tells the service whether a proxy is configured.
			return new OKXRestService(httpClient, BaseURL, Proxy is not null);
		}
		catch (Exception)
		{
			throw;
		}
	}

	private Task<bool> ResubscribeOrderBooksAsync()
	{
		// The lock is held across both the scan of _combinedUpdates and the resend of requests.
		using (_lockObj.EnterScope())
		{
			Dictionary<Symbol, CombinedWebSocketWrapper> orderBookSockets = new Dictionary<Symbol, CombinedWebSocketWrapper>();

			foreach (CombinedWebSocketWrapper webSocket in _combinedUpdates)
			{
				if (webSocket.Contains(SubscriptionType.OrderBook))
				{
					// Sockets are matched to symbols by OwnerHash; sockets whose owner is no
					// longer stored are left alone.
					Symbol? symbol = Storage[webSocket.OwnerHash];

					if (symbol is not null)
					{
						orderBookSockets.Add(symbol, webSocket);
					}
				}
			}

			foreach (KeyValuePair<Symbol, CombinedWebSocketWrapper> pair in orderBookSockets)
			{
				CombinedWebSocketWrapper webSocket = pair.Value;

				// The same args feed both requests, so the socket drops and renews exactly the
				// same order book channel.
				OKXSocketArgs[] args = OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(pair.Key, new SubscriptionParams(SubscriptionType.OrderBook, new SubscriptionParams(SubscriptionType.OrderBook)));

				OKXSocketRequest subscribeRequest = CreateSocketRequest("subscribe", args);
				OKXSocketRequest unsubscribeRequest = CreateSocketRequest("unsubscribe", args);

				webSocket.ReSubscribe(unsubscribeRequest, subscribeRequest);
			}
		}

		// The work is done synchronously and the result is always true.
		return Task.FromResult(true);
	}

	private Task OnWebSocketClosedAsync(BaseWebSocketWrapper webSocket)
	{
		// A clean close passes true, while the error and timeout paths below pass false.
		return DisconnectSocket(webSocket, true);
	}

	private Task OnWebSocketErrorAsync(BaseWebSocketWrapper webSocket)
	{
		return DisconnectSocket(webSocket, false);
	}

	private Task OnWebSocketTimeoutAsync(BaseWebSocketWrapper webSocket)
	{
		return DisconnectSocket(webSocket, false);
	}
}
