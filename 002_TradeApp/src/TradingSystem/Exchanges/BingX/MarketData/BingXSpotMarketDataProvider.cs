/*
 * Supplies BingX spot market data through REST requests for the symbol list, recent trades and
 * klines, plus a server-time probe that feeds clock-offset samples to TimeSyncer. Raw UTF-8 socket
 * frames go to ProcessAggregateMessage, which reads the data-type field and routes each frame to
 * the order book, trade or ticker handler. Each handler deserializes the frame, finds the symbol
 * in the exchange's symbol storage and pushes the mapped update to it. ProcessListingMessage
 * treats a trade frame as the signal to stop watching a listing and store a Trading copy of the
 * symbol. Every REST method returns early when the REST service is null or disposed, bounds its
 * call with a timeout, and catches exceptions rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using BraroroSymbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.TradingSystem.Exchanges.BingX.MarketData
{
    internal sealed class BingXSpotMarketDataProvider : BingXBaseMarketDataProviderByType
    {
        public BingXSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null) : base(type, exchange, handler)
        {
        }

        #region Abstract
        protected override SymbolType SymbolType => SymbolType.Spot;
        protected override string SocketURL => BingXConsts.SpotSocketPublicUrl;
        /// <summary>
        /// Every interval gets the same 1000, and GetKlineData sends this value as the limit query
        /// parameter.
        /// </summary>
        public override int KlinesCountLimit(KlineIntervalType interval) => 1000;
        public override async Task<List<BraroroSymbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            // The comparison with false is true both when RestService is null and when it is
            // disposed, so either case returns an empty list without a request.
            if (RestService?.IsDisposed != false)
                return [];

            try
            {
                // With a caller source, the linked token cancels on caller cancellation or on the
                // 120-second timeout below; without one, only the timeout applies.
                using var linkedTokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

                linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

                var symbols = await RestService.SendPublicAsync<BingXRestResponse<BingXSymbols>>("/openApi/spot/v1/common/symbols", HttpMethod.Get, linkedTokenSource.Token).ConfigureAwait(false);
                var coreSymbols = new List<BraroroSymbol>();

                // Missing Data yields an empty list, while an exception yields null at the end, so
                // callers can tell "no symbols" from failure.
                if (symbols?.Data == null)
                    return coreSymbols;

                var data = symbols.Data;
                foreach (var symbol in data.Symbols)
                {
                    var coreSymbol = BingXSymbolMapper.ToSymbol(symbol, Exchange);
                    // Entries the mapper cannot convert are skipped rather than failing the whole
                    // list.
                    if (coreSymbol == null)
                        continue;

                    coreSymbols.Add(coreSymbol);
                    // Each kept symbol is initialized with this provider after being added to the
                    // result.
                    coreSymbol.Initialize(this);
                }

                return coreSymbols;
            }
            catch (DefaultRestException dre)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: dre);
                dre.ProcessException(Exchange.Type, SymbolType);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: ex);
            }
            // Reached only after a caught exception; null marks failure, unlike the empty list for
            // a missing service or empty response.
            return null;
        }
        public override async Task<Tick[]> RequestTicks(BraroroSymbol symbol, CancellationToken? cancellationToken)
        {
            if (RestService?.IsDisposed != false) return [];

            const string url = "/openApi/spot/v1/market/trades";

            try
            {
                var queryParams = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
                {
                    { "symbol", symbol.Name },
                };

                var external = cancellationToken ?? CancellationToken.None;
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // The request is cancelled by whichever comes first, the caller's token or the
                // 15-second timeout.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(external, timeoutCts.Token);

                var response = await RestService.SendPublicAsync<BingXRestResponse<BingXSpotTrade[]>>(url, HttpMethod.Get, linkedCts.Token, queryParams).ConfigureAwait(false);

                // A successful response clears the banned flag; REST errors are handed to
                // ProcessException below.
                IsBanned = false;

                if (response.Data == null) return [];

                // One tick per trade, in the order the response lists them.
                var snapshot = new Tick[response.Data.Length];
                for (int i = 0; i < response.Data.Length; i++)
                    snapshot[i] = BingXTradeMapper.ToTick(response.Data[i], symbol);

                return snapshot;
            }
            catch (DefaultRestException dre)
            {
                dre.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: ex);
            }
            // Any failure, whether a REST error or another exception, ends with an empty array
            // rather than null.
            return [];
        }
        protected override async Task<Kline[]?> GetKlineData(BraroroSymbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
        {
            // Unlike RequestTicks, this method uses null to mean "no usable result" and an empty
            // array to mean "valid but empty".
            if (RestService?.IsDisposed != false) return null;

            const string url = "/openApi/spot/v2/market/kline";

            try
            {
                var type = BingXEnumConverters.ConvertToKlineIntervalType(intervalType);
                var queryParams = new Dictionary<string, object>(4, StringComparer.Ordinal)
                {
                    { "symbol", symbol.Name },
                    { "limit" , KlinesCountLimit(intervalType) },
                    { "interval", type.GetDescription() },
                };

                // A zero start or end means "not set", so the parameter is omitted and the server
                // picks that edge of the range.
                if (start != 0) queryParams.Add("startTime", start);
                if (end != 0) queryParams.Add("endTime", end);

                var external = cancellationToken ?? CancellationToken.None;
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(external, timeoutCts.Token);

                var response = await RestService.SendPublicAsync<BingXRestResponse<BingXSpotKline[]>>(url, HttpMethod.Get, linkedCts.Token, queryParams).ConfigureAwait(false);
                IsBanned = false;

                // A response with code 100204 is treated as a valid empty result, not as a
                // failure.
                if (response.Code == 100204) return [];

                var responseKlines = response.Data;
                // Null Data returns null, while a present but zero-length array returns an empty
                // array.
                if (responseKlines == null) return null;

                if (responseKlines.Length == 0) return [];

                var count = responseKlines.Length;
                var mapped = new Kline[count];

                for (int i = 0; i < count; i++)
                {
                    // The output is the response reversed: with 3 klines, mapped[0] is response[2]
                    // and mapped[2] is response[0].
                    mapped[i] = BingXKlineMapper.ToKline(responseKlines[count - 1 - i], intervalType);
                }
                return mapped;
            }
            catch (OperationCanceledException) { return null; }
            catch (DefaultRestException dre)
            {
                dre.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, "MarketData", exception: ex);
            }
            // Reached after a REST error or a logged exception; cancellation by the caller or the
            // timeout returns null earlier without logging.
            return null;
        }
        #endregion Abstract

        #region Overrides
        protected override async Task<long?> GetServerTimeAsync()
        {
            const string url = "/openApi/swap/v2/server/time";
            if (RestService?.IsDisposed != false) return null;

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // The local send time is taken just before the request so the round trip can be
                // measured.
                var sendTime = TradingCore.GetFastUnixTimeMs();
                var response = await RestService
                    .SendPublicAsync<BingXRestResponse<BingXServerTime>>(url, HttpMethod.Get, cts.Token)
                    .ConfigureAwait(false);
                if (response.Data == null) return null;
                var receiveTime = TradingCore.GetFastUnixTimeMs();
                // Round-trip latency; the offset assumes the server stamped its time halfway
                // through it.
                var latency = receiveTime - sendTime;

                if (latency >= 0)
                {
                    // Example: sent at 1000, received at 1100, latency 100, server time 1080 gives
                    // 1080 - (1000 + 50) = 30 ms offset.
                    var adjustedOffset = response.Data.ServerTime - (sendTime + latency / 2);
                    // Only round trips of at most 500 ms become samples, and negative latency is
                    // skipped above; the server time is returned either way.
                    if (latency <= 500)
                        TimeSyncer.AddSample(latency, adjustedOffset);
                }
                return response.Data.ServerTime;
            }
            catch (DefaultRestException dre)
            {
                dre.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
                return null;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: ex);
                return null;
            }
        }
        protected override void ProcessAggregateMessage(ReadOnlySpan<byte> data, long receivedAtMs)
        {
            try
            {
                var dataType = BingXMarketDataProviderHelper.ExtractDataTypeValue(data);
                // Frames without a data-type value are dropped silently.
                if (dataType.Length == 0) return;

                // Routing goes by the suffix of the data-type value; frames matching none of the
                // three suffixes are ignored.
                if (dataType.EndsWith(BingXConsts.OrderbookDataTypeBytes))
                    ProcessOrderBookMessage(data, receivedAtMs);
                else if (dataType.EndsWith(BingXConsts.TradesDataTypeBytes))
                    ProcessTradeMessage(data);
                else if (dataType.EndsWith(BingXConsts.TickersDataTypeBytes))
                    ProcessTickerMessage(data);
            }
            catch (Exception ex)
            {
                // Any exception while routing or handling is logged with the frame decoded as
                // UTF-8 text.
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), ex);
            }
        }
        protected override void ProcessListingMessage(ReadOnlySpan<byte> data, long receivedAtMs)
        {
            try
            {
                var dataType = BingXMarketDataProviderHelper.ExtractDataTypeValue(data);
                if (dataType.Length == 0) return;

                // A listing frame is parsed with the trade message shape.
                var msg = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXSpotTradeMessage>>(ref data);
                if (msg == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnknownSocketMessage, nameof(BingXSpotTradeMessage), System.Text.Encoding.UTF8.GetString(data));
                    return;
                }

                var coreSymbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];
                if (coreSymbol != null)
                {
                    // Once a trade is seen for the symbol, its listing subscription is dropped
                    // before the symbol is updated.
                    UnsubscribeListing(coreSymbol);

                    // A fresh Symbol with the stored name, exchange and type is passed to Map,
                    // marked Trading, and written back with Modify insert mode.
                    var symbol = new BraroroSymbol(coreSymbol.Name, coreSymbol.Exchange, coreSymbol.Type);
                    coreSymbol.Map(symbol);
                    symbol.Status = TradeStatus.Trading;

                    Storage.AddRange([symbol], SymbolType, SymbolsStorageInsertMode.Modify);
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), ex);
            }
        }
        #endregion Overrides

        private void ProcessOrderBookMessage(ReadOnlySpan<byte> data, long receivedAtMs)
        {
            var msg = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXSpotOrderBookMessage>>(ref data);
            if (msg == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnknownSocketMessage, "BingXSpotOrderbookMessage", System.Text.Encoding.UTF8.GetString(data));
                return;
            }
            if (msg.Data == null) return;

            // The symbol name is the part of the data type before '@'; for "X@depth" it is "X".
            var symbolEndIndex = msg.DataType.IndexOf('@', StringComparison.Ordinal);
            var symbol = Exchange.SymbolStorage[msg.DataType.AsSpan(0, symbolEndIndex).ToString(), SymbolType];

            if (symbol == null) return;

            var updateInfo = BingXOrderBookMapper.ToOrderBookUpdate(msg.Data, symbol);
            if (updateInfo == null) return;

            // An "all" action is a full snapshot, so order book processing restarts and the update
            // is forced as a snapshot; any other action is applied as an incremental update.
            if (msg.Data.Action == BingXOrderBookUpdateType.all)
            {
                symbol.OrderBook.RestartProcess(false);
                updateInfo.IsSnapshot = true;

                symbol.OnForceOrderBookUpdate(updateInfo);
            }
            else
            {
                symbol.OnOrderBookUpdate(updateInfo);
            }

            if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            {
                // The receive time is moved to server clock and the server timestamp subtracted,
                // e.g. 10000 + 20 - 9950 = 70 ms; ?? binds looser than + and -, so a null in the
                // sum yields 0.
                long locPing = receivedAtMs + TimeSyncer.OffsetMs - msg.Data.Timestamp ?? 0;

                // Zero or negative pings are discarded, which also drops the null case above.
                if (locPing > 0)
                {
                    PingHandler.AddMarketSample(symbol, locPing);
                    // Warm-up: the first qualifying sample at least 5 s after LastPingUIUpdate
                    // records a start time, a later one 5 s after that sets IsPingWarmedUp, and
                    // samples are collected throughout.
                    if (symbol.IsPingWarmedUp)
                    {
                        // After warm-up the UI ping is sent at most once every 300 ms per symbol.
                        if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                        {
                            TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                            symbol.LastPingUIUpdate = receivedAtMs;
                        }
                    }
                    else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                    {
                        if (symbol.LastPingUIUpdate == 0)
                            symbol.LastPingUIUpdate = receivedAtMs;
                        else
                            symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }
        private void ProcessTradeMessage(ReadOnlySpan<byte> data)
        {
            var msg = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXSpotTradeMessage>>(ref data);
            if (msg == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnknownSocketMessage, nameof(BingXSpotTradeMessage), System.Text.Encoding.UTF8.GetString(data));
                return;
            }
            if (msg.Data == null) return;

            var coreSymbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];

            // Unlike tickers, a trade for an unknown symbol is logged before being dropped.
            if (coreSymbol == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, msg);
                return;
            }

            var tick = BingXTradeMapper.ToTick(msg.Data, coreSymbol);
            coreSymbol.OnTickUpdate(tick);
        }
        private void ProcessTickerMessage(ReadOnlySpan<byte> data)
        {
            var msg = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXSpotTickerMessage>>(ref data);
            if (msg == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnknownSocketMessage, nameof(BingXSpotTickerMessage), System.Text.Encoding.UTF8.GetString(data));
                return;
            }
            if (msg.Data == null) return;

            var coreSymbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];
            if (coreSymbol == null)
                return;

            // The ticker is applied only when the mapper produces a value.
            var ticker = BingXTradeMapper.ToTicker(msg.Data, Exchange, SymbolType);
            if (ticker.HasValue)
                coreSymbol.OnTickersUpdate(ticker.Value);
        }
    }
}
