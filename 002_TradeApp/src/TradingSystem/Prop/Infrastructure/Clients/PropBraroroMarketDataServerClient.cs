/*
 * Keeps a per-instrument decoder table and a local subscription ledger for one market-data TCP
 * session, and turns received payloads into order-book, tick and ticker updates on host symbols.
 * ReplaceInstruments fills `_states`. Subscription calls resolve a symbol against that table and
 * change the ledger under a single-entry semaphore; when the session is authenticated, they also
 * send the instrument's full new flag byte. After authentication the ledger is replayed onto the
 * new connection, and only then does the receive loop start. The loop routes each payload by its
 * header data type to a decoder, which runs under that instrument's lock, and publishes the result
 * through injected or default delegates. When a decoder asks for resynchronization, that decoder
 * is reset and the instrument's current flags are sent again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Enums;
using TradeApp.Core;

using TradeApp.Models.TradingSystem;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Instruments;
using TradeApp.TradingSystem.Prop.MarketData;
using TradeApp.TradingSystem.Prop.Transport;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients
{
    /// <summary>
    /// Internal client for the Prop market-data server. It owns the subscription
    /// ledger and converts complete application messages into host market-data models.
    /// </summary>
    internal sealed class PropBraroroMarketDataServerClient
        : PropBraroroInfrastructureServerClientBase,
          IPropMarketDataInstrumentRegistry,
          IPropMarketDataSubscriptionService
    {
        /// <summary>
        /// Decoder state per instrument id; the receive loop reads it while ReplaceInstruments
        /// rewrites it, so it is a concurrent map rather than being guarded by the gate.
        /// </summary>
        private readonly ConcurrentDictionary<int, MarketDataState> _states = new();
        /// <summary>
        /// Sinks for decoded order-book updates and ticks; the parameterless constructor points
        /// them at the Symbol callbacks, the other constructor takes them from the caller.
        /// </summary>
        private readonly Action<Symbol, PropOrderBookUpdate> _publishOrderBookUpdate;
        private readonly Action<Symbol, Tick> _publishTick;
        /// <summary>
        /// Single-entry gate that serializes every ledger read, ledger write and subscription send,
        /// so flag bytes reach the server in the same order the ledger changes.
        /// </summary>
        private readonly SemaphoreSlim _subscriptionGate = new(1, 1);
        /// <summary>
        /// Wanted flags and consumer counts per instrument id; a plain Dictionary that is only
        /// touched while holding the gate, apart from the final clear on disposal.
        /// </summary>
        private readonly Dictionary<int, SubscriptionState> _subscriptions = new();
        /// <summary>
        /// Keys are (symbol id &lt;&lt; 8 | data type); an entry means that stream's first payload
        /// has already been logged, so each stream is logged once for the client's lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<long, byte> _observedDataStreams = new();
        /// <summary>
        /// Symbol ids whose first published tick has already been logged.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _publishedTickSymbols = new();
        /// <summary>
        /// Receive loop started after replay; disposal awaits it.
        /// </summary>
        private Task? _dispatchTask;
        private IPropBraroroTcpConnection? _connection;
        /// <summary>
        /// Captured at session start and used by every subscription call; before the first session
        /// it is the default token, which never cancels.
        /// </summary>
        private CancellationToken _dispatchCancellationToken;

        internal PropBraroroMarketDataServerClient()
            : base(PropBraroroServerKind.MarketData)
        {
            // The default sinks forward straight to the symbol's own update callbacks.
            _publishOrderBookUpdate = PublishOrderBookToInstrument;
            _publishTick = PublishTickToInstrument;
        }

        internal PropBraroroMarketDataServerClient(
            IPropBraroroTcpConnectionFactory connectionFactory,
            TimeSpan authenticationTimeout,
            Action<Symbol, PropOrderBookUpdate> publishOrderBookUpdate,
            Action<Symbol, Tick> publishTick)
            : base(PropBraroroServerKind.MarketData, connectionFactory, authenticationTimeout)
        {
            // Both sinks are required, because the dispatch path invokes them without null checks.
            ArgumentNullException.ThrowIfNull(publishOrderBookUpdate);
            ArgumentNullException.ThrowIfNull(publishTick);
            _publishOrderBookUpdate = publishOrderBookUpdate;
            _publishTick = publishTick;
        }

        /// <summary>
        /// The explicit interface members below only forward to the private implementations, which
        /// keeps those implementations off the class's public surface.
        /// </summary>
        void IPropMarketDataInstrumentRegistry.ReplaceInstruments(
            IReadOnlyList<PropBraroroSymbol> instruments)
        {
            ReplaceInstruments(instruments);
        }

        Task<bool> IPropMarketDataSubscriptionService.SubscribeAsync(
            Symbol symbol,
            SubscriptionType subscriptionTypes)
        {
            return SubscribeAsync(symbol, subscriptionTypes);
        }

        Task<bool> IPropMarketDataSubscriptionService.UnsubscribeAsync(
            Symbol symbol,
            SubscriptionType subscriptionTypes)
        {
            return UnsubscribeAsync(symbol, subscriptionTypes);
        }

        Task<bool> IPropMarketDataSubscriptionService.RequestOrderBookSnapshotAsync(
            Symbol symbol)
        {
            return RequestOrderBookSnapshotAsync(symbol);
        }

        Task<bool> IPropMarketDataSubscriptionService.UnsubscribeAllAsync()
        {
            return UnsubscribeAllAsync();
        }

        /// <summary>
        /// Runs per authenticated session: stores the connection and token, replays the ledger
        /// while holding the gate, then starts the receive loop.
        /// </summary>
        protected override async Task InitializeAuthenticatedConnectionAsync(
            IPropBraroroTcpConnection connection,
            CancellationToken cancellationToken)
        {
            _dispatchCancellationToken = cancellationToken;
            _connection = connection;

            // Holding the gate here keeps a concurrent Subscribe or Unsubscribe from interleaving
            // its send with the replay or from changing the ledger mid-iteration.
            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A replacement TCP session starts with an empty server-side subscription
                // set. Replay the local ledger before receiving data.
                foreach (KeyValuePair<int, SubscriptionState> subscription in _subscriptions)
                {
                    // The decoders for the replayed types are reset because the new stream starts
                    // over; an instrument missing from `_states` still has its subscription sent.
                    if (_states.TryGetValue(subscription.Key, out MarketDataState? state))
                    {
                        lock (state.Sync)
                        {
                            ResetObservedDataType(state, subscription.Value.Flags);
                        }
                    }

                    // Each instrument's full flag byte is sent, not a delta, so the server ends up
                    // with exactly the ledger's set.
                    await connection.SendAsync(
                        PropMarketDataProtocol.WriteSubscription(subscription.Key, subscription.Value.Flags),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                _subscriptionGate.Release();
            }

            // Started only after every replay send and after the gate is released, and not awaited
            // here; an exception inside the loop is handled by the loop itself.
            _dispatchTask = DispatchIncomingMessagesAsync(connection, cancellationToken);
        }

        /// <summary>
        /// Waits for the receive loop to exit (cancellation, closed channel or error), then drops
        /// the session references and the ledger.
        /// </summary>
        protected override async ValueTask DisposeOwnedResourcesAsync()
        {
            try
            {
                if (_dispatchTask is not null)
                    await _dispatchTask.ConfigureAwait(false);
            }
            finally
            {
                _connection = null;
                _dispatchCancellationToken = default;
                // Clearing the ledger means nothing is replayed if this instance is ever
                // initialized again.
                _subscriptions.Clear();
                _subscriptionGate.Dispose();
            }
        }

        /// <summary>
        /// Only the OrderBook and Trades bits survive; a request carrying neither becomes None,
        /// which every caller rejects with false.
        /// </summary>
        private static SubscriptionType NormalizeSupportedSubscriptions(SubscriptionType subscriptions)
        {
            return subscriptions & (SubscriptionType.OrderBook | SubscriptionType.Trades);
        }

        private static void LogSubscriptionMutation(
            int instrumentId,
            byte previousFlags,
            SubscriptionState next)
        {
            // Nothing is logged when only the consumer counts change, e.g. a second subscriber to
            // a type that is already on.
            if (previousFlags == next.Flags)
                return;

            ProgramCore.LogManager.Logging(
                AppNotification.PropMarketDataSubscriptionChanged,
                new object[]
                {
                    instrumentId,
                    next.Flags,
                    next.OrderBookConsumers,
                    next.TradeConsumers
                });
        }

        /// <summary>
        /// Bit 2 selects the security decoder, bit 4 the market-depth decoder and bit 8 the tick
        /// decoder; other bits are ignored, so 14 resets all three.
        /// </summary>
        private static void ResetObservedDataType(MarketDataState state, byte dataType)
        {
            if ((dataType & 2) != 0)
                state.SecurityDecoder.Reset();
            if ((dataType & 4) != 0)
                state.MarketDepthDecoder.Reset();
            if ((dataType & 8) != 0)
                state.TickDecoder.Reset();
        }

        /// <summary>
        /// Resets the decoders whose bits are cleared, e.g. previous 6, next 4 gives 6 &amp; ~4 =
        /// 2, which resets only the security decoder.
        /// </summary>
        private static void ResetRemovedDataTypes(
            MarketDataState state,
            byte previous,
            byte next)
        {
            ResetObservedDataType(state, (byte)(previous & ~next));
        }

        /// <summary>
        /// Resets the decoders whose bits are newly set, e.g. previous 4, next 12 gives 12 &amp; ~4
        /// = 8, which resets only the tick decoder.
        /// </summary>
        private static void ResetAddedDataTypes(
            MarketDataState state,
            byte previous,
            byte next)
        {
            ResetObservedDataType(state, (byte)(next & ~previous));
        }

        private static void PublishOrderBookToInstrument(
            Symbol instrument,
            PropOrderBookUpdate update)
        {
            // Snapshots go through the forcing callback, which replaces the book; increments go
            // through the regular callback.
            if (update.IsSnapshot)
                instrument.OnForceOrderBookUpdate(update);
            else
                instrument.OnOrderBookUpdate(update);
        }

        private static void PublishTickToInstrument(Symbol instrument, Tick tick)
        {
            instrument.OnTickUpdate(tick);
        }

        /// <summary>
        /// Raw integer prices are scaled by the tick size, e.g. TickSize 0.01 and LastPrice 12345
        /// give 123.45, which is then converted with GetLongPrice; a non-positive tick size throws
        /// before any conversion.
        /// </summary>
        private static void PublishQuoteToInstrument(
            Symbol instrument,
            PropSecurityDecodeResult result)
        {
            if (instrument.TickSize <= decimal.Zero)
                throw new InvalidOperationException("A Prop symbol must have a positive price step.");

            // A raw zero in last price, value, bid or ask is treated as "no value" and becomes
            // null instead of a zero price.
            long? lastPrice = result.LastPrice == 0L
                ? null
                : instrument.GetLongPrice(result.LastPrice * instrument.TickSize);
            decimal? volume = result.Value == 0L ? null : result.Value;
            decimal? bid = result.BidPrice == 0L ? null : result.BidPrice * instrument.TickSize;
            decimal? ask = result.AskPrice == 0L ? null : result.AskPrice * instrument.TickSize;

            // Change is divided by 10000, e.g. 250 becomes 0.025; every ticker is published as a
            // snapshot.
            var ticker = new Ticker(
                instrument,
                lastPrice,
                volume,
                result.Trades,
                result.Change / 10000m,
                bid,
                ask,
                UpdateType.Snapshot);
            instrument.OnTickersUpdate(ticker);
        }
        /// <summary>
        /// Adds the requested types to the instrument's ledger entry and sends the new flag byte
        /// only if it changed and a session is live; returns false for an empty request or an
        /// unresolved symbol.
        /// </summary>
        private async Task<bool> SubscribeAsync(
            Symbol symbol,
            SubscriptionType subscriptionTypes)
        {
            ArgumentNullException.ThrowIfNull(symbol);

            SubscriptionType normalized =
                NormalizeSupportedSubscriptions(subscriptionTypes);
            if (normalized == SubscriptionType.None)
                return false;

            // Unknown symbols, symbols from another exchange and stale instances of a registered
            // id are all rejected and logged here.
            if (!TryResolve(symbol, out int instrumentId, out MarketDataState? state))
            {
                ProgramCore.LogManager.Logging(
                    AppNotification.PropMarketDataSubscriptionRejected,
                    new object[] { symbol, normalized });
                return false;
            }

            var cancellationToken = _dispatchCancellationToken;
            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _subscriptions.TryGetValue(instrumentId, out var subscription);
                subscription ??= new SubscriptionState();
                // The merged state is computed first; previous and next flags are then read from
                // the old and new states for the comparison.
                SubscriptionState next = subscription.Add(normalized);
                byte previousFlags = subscription.Flags;
                byte nextFlags = next.Flags;

                // With no authenticated connection only the ledger is updated, and the next
                // session's replay sends it; an unchanged flag byte causes no traffic.
                if (previousFlags != nextFlags &&
                    TryGetActiveConnection(out var connection))
                {
                    // Decoders for newly added types are reset before the send, so the first
                    // payload of the new stream is decoded from a clean state.
                    lock (state!.Sync)
                    {
                        ResetAddedDataTypes(state, previousFlags, nextFlags);
                    }
                    await connection!.SendAsync(
                        PropMarketDataProtocol.WriteSubscription(instrumentId, nextFlags),
                        cancellationToken).ConfigureAwait(false);
                }

                // The ledger is updated only after the send; if SendAsync throws, the old entry
                // stays and the exception propagates after the gate is released.
                _subscriptions[instrumentId] = next;
                LogSubscriptionMutation(instrumentId, previousFlags, next);
                return true;
            }
            finally
            {
                _subscriptionGate.Release();
            }
        }

        /// <summary>
        /// Removes the requested types from the ledger entry and tells the server the reduced flag
        /// byte; returns false if the instrument was not subscribed or nothing was removed.
        /// </summary>
        private async Task<bool> UnsubscribeAsync(
            Symbol symbol,
            SubscriptionType subscriptionTypes)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            SubscriptionType normalized = NormalizeSupportedSubscriptions(subscriptionTypes);
            if (normalized == SubscriptionType.None)
                return false;

            if (!TryResolve(symbol, out int instrumentId, out MarketDataState? state))
                return false;

            var cancellationToken = _dispatchCancellationToken;
            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!_subscriptions.TryGetValue(instrumentId, out var current))
                    return false;

                // changed is false when nothing was removed, e.g. dropping Trades from an entry
                // that only holds OrderBook, and the call then returns false without logging.
                SubscriptionState next = current.Remove(normalized, out bool changed);
                if (!changed)
                    return false;

                byte previousFlags = current.Flags;
                byte nextFlags = next.Flags;
                if (previousFlags != nextFlags &&
                    TryGetActiveConnection(out var connection))
                {
                    lock (state!.Sync)
                    {
                        // Discards decoder state for the dropped types, so a later re-subscribe
                        // cannot resume from stale sequence data.
                        ResetRemovedDataTypes(state, previousFlags, nextFlags);
                    }
                    await connection!.SendAsync(
                        PropMarketDataProtocol.WriteSubscription(instrumentId, nextFlags),
                        cancellationToken).ConfigureAwait(false);
                }

                // An entry whose flags reach zero is removed so it is not replayed; the zero flag
                // byte itself was still sent above.
                if (nextFlags == 0)
                    _subscriptions.Remove(instrumentId);
                else
                    _subscriptions[instrumentId] = next;

                LogSubscriptionMutation(instrumentId, previousFlags, next);
                return true;
            }
            finally
            {
                _subscriptionGate.Release();
            }
        }

        /// <summary>
        /// Resets the depth decoder and resends the unchanged flag byte, which is how this client
        /// asks for a fresh book; it requires at least one order-book consumer and a live
        /// connection.
        /// </summary>
        private async Task<bool> RequestOrderBookSnapshotAsync(Symbol symbol)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            if (!TryResolve(symbol, out int instrumentId, out MarketDataState? state))
                return false;

            var cancellationToken = _dispatchCancellationToken;
            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!_subscriptions.TryGetValue(instrumentId, out SubscriptionState? subscription) ||
                    subscription.OrderBookConsumers == 0 ||
                    !TryGetActiveConnection(out var connection))
                {
                    return false;
                }

                lock (state!.Sync)
                {
                    state.MarketDepthDecoder.Reset();
                }

                await connection!.SendAsync(
                    PropMarketDataProtocol.WriteSubscription(instrumentId, subscription.Flags),
                    cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _subscriptionGate.Release();
            }
        }

        /// <summary>
        /// Sends a zero flag byte for each ledger entry and resets all decoders of those
        /// instruments.
        /// </summary>
        private async Task<bool> UnsubscribeAllAsync()
        {
            var cancellationToken = _dispatchCancellationToken;
            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // An empty ledger counts as success.
                if (_subscriptions.Count == 0)
                    return true;

                // Without a live connection the ledger is still cleared, so the next session
                // replays nothing, but false reports that the server was not told.
                if (!TryGetActiveConnection(out var connection))
                {
                    _subscriptions.Clear();
                    return false;
                }

                foreach (int instrumentId in _subscriptions.Keys)
                {
                    await connection!.SendAsync(
                        PropMarketDataProtocol.WriteSubscription(
                            instrumentId,
                            0),
                        cancellationToken).ConfigureAwait(false);
                    if (_states.TryGetValue(instrumentId, out MarketDataState? state))
                    {
                        lock (state.Sync)
                        {
                            // 14 is 2 | 4 | 8, which resets all three decoders.
                            ResetObservedDataType(state, 14);
                        }
                    }
                }

                _subscriptions.Clear();
                return true;
            }
            finally
            {
                _subscriptionGate.Release();
            }
        }

        /// <summary>
        /// A symbol resolves only if it is a PropBraroroSymbol on the Prop exchange and the very
        /// same instance is registered under its id; reference equality rejects objects left over
        /// from an earlier instrument snapshot.
        /// </summary>
        private bool TryResolve(
            Symbol symbol,
            out int instrumentId,
            out MarketDataState? state)
        {
            instrumentId = 0;
            state = null;
            if (symbol is not PropBraroroSymbol propSymbol ||
                symbol.Exchange != ExchangeType.Prop)
            {
                return false;
            }

            instrumentId = propSymbol.Id;
            if (!_states.TryGetValue(instrumentId, out MarketDataState? current) ||
                !ReferenceEquals(current.Symbol, symbol))
            {
                return false;
            }

            state = current;
            return true;
        }

        /// <summary>
        /// A connection is usable only while the base reports authentication and a connection has
        /// been stored; the field is read once so the check and the result agree.
        /// </summary>
        private bool TryGetActiveConnection(out IPropBraroroTcpConnection? connection)
        {
            IPropBraroroTcpConnection? current = _connection;
            if (IsAuthenticated && current is not null)
            {
                connection = current;
                return true;
            }

            connection = null;
            return false;
        }

        /// <summary>
        /// The whole snapshot is validated before `_states` is touched, so a null entry or a
        /// duplicate id throws and leaves the table unchanged.
        /// </summary>
        private void ReplaceInstruments(IReadOnlyList<PropBraroroSymbol> instruments)
        {
            ArgumentNullException.ThrowIfNull(instruments);

            var mapping = new Dictionary<int, PropBraroroSymbol>(instruments.Count);
            foreach (PropBraroroSymbol instrument in instruments)
            {
                if (instrument is null)
                {
                    throw new ArgumentException(
                        "The Prop instrument snapshot cannot contain null values.",
                        nameof(instruments));
                }

                if (!mapping.TryAdd(instrument.Id, instrument))
                {
                    throw new ArgumentException(
                        "The Prop instrument snapshot contains duplicate ID '" +
                        instrument.Id.ToString(CultureInfo.InvariantCulture) + "'.",
                        nameof(instruments));
                }
            }

            // Registration keeps the existing decoder state for instances that are already known;
            // ids missing from the snapshot are then removed, while the ledger is left as it is.
            foreach (PropBraroroSymbol instrument in mapping.Values)
                RegisterInstrument(instrument);

            // ConcurrentDictionary.Keys returns a copy, so removing entries inside this loop does
            // not disturb the iteration.
            foreach (int id in _states.Keys)
            {
                if (!mapping.ContainsKey(id))
                    _states.TryRemove(id, out _);
            }
        }

        private void RegisterInstrument(PropBraroroSymbol instrument)
        {
            // The same symbol instance keeps its state and decoders; a new instance under an
            // existing id gets fresh state. Passing the instrument as an argument lets both
            // lambdas stay static.
            _states.AddOrUpdate(
                instrument.Id,
                static (_, value) => new MarketDataState(value, value.Id),
                static (_, current, value) =>
                    ReferenceEquals(current.Symbol, value)
                        ? current
                        : new MarketDataState(value, value.Id),
                instrument);
        }

        /// <summary>
        /// Reads one complete payload at a time and dispatches it before reading the next, so the
        /// payloads of an instrument are decoded in arrival order.
        /// </summary>
        private async Task DispatchIncomingMessagesAsync(
            IPropBraroroTcpConnection connection,
            CancellationToken cancellationToken)
        {
            // Cancellation by this token, a closed channel and a disposed object end the loop
            // quietly; any other exception is logged and the connection is disconnected.
            try
            {
                while (true)
                {
                    byte[] payload = await connection.ReceiveAsync(cancellationToken)
                                                     .ConfigureAwait(false);

                    await DispatchMarketDataAsync(payload).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (System.Threading.Channels.ChannelClosedException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(
                    AppNotification.MarketDataProviderConnectionError,
                    exception);
                await connection.DisconnectAsync().ConfigureAwait(false);
            }
        }

        private async Task DispatchMarketDataAsync(byte[] payload)
        {
            // The header is decoded once and used for both the lookup and the routing.
            PropMarketDataMessageHeader header = PropMarketDataProtocol.ReadHeader(payload);
            bool hasRegisteredInstrument = _states.TryGetValue(header.SymbolId, out MarketDataState? state);
            // e.g. symbol id 17 and data type 5 give (17 << 8) | 5 = 4357.
            long streamKey = ((long)header.SymbolId << 8) | header.DataType;
            if (_observedDataStreams.TryAdd(streamKey, 0))
            {
                ProgramCore.LogManager.Logging(
                    AppNotification.PropMarketDataStreamObserved,
                    new object[]
                    {
                        header.SymbolId,
                        header.DataType,
                        header.Sequence,
                        hasRegisteredInstrument
                    });
            }

            // Payloads for unregistered ids are logged once per stream above but are not decoded.
            if (!hasRegisteredInstrument)
                return;

            // Types 1 and 4 go to the quote path, 2 and 5 to the order book and 3 and 6 to ticks;
            // any other type is dropped.
            switch (header.DataType)
            {
                case 1:
                case 4:
                    await PublishQuoteAsync(state!, payload).ConfigureAwait(false);
                    break;

                case 2:
                case 5:
                    await PublishOrderBookAsync(state!, payload).ConfigureAwait(false);
                    break;

                case 3:
                case 6:
                    await PublishTickAsync(state!, payload).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Decodes and applies one order-book payload on the dispatch path.
        ///
        /// Decoding is performed under the same per-instrument lock used by
        /// resynchronization. A decoded update is then passed to the
        /// <c>_publishOrderBookUpdate</c> delegate.
        /// </summary>
        private async Task PublishOrderBookAsync(
            MarketDataState state,
            byte[] payload)
        {
            PropMarketDepthDecodeResult result;
            lock (state.Sync)
            {
                result = state.MarketDepthDecoder.Decode(payload);
            }

            // On a resynchronization request the payload is not published; the snapshot request
            // returns false without acting when there is no order-book consumer or no connection.
            if (result.RequiresResynchronization)
            {
                await RequestOrderBookSnapshotAsync(state.Symbol).ConfigureAwait(false);
                return;
            }

            // Payloads that the decoder consumed without producing an update end here.
            if (!result.IsApplied)
                return;

            var update = PropOrderBookUpdate.FromDecodeResult(state.Symbol, result);
            _publishOrderBookUpdate(state.Symbol, update);
        }

        private async Task PublishQuoteAsync(
            MarketDataState state,
            byte[] payload)
        {
            PropSecurityDecodeResult result;
            lock (state.Sync)
            {
                // Decoding runs under the instrument lock so it cannot interleave with a reset
                // from the subscription path.
                result = state.SecurityDecoder.Decode(payload);
            }

            if (result.RequiresResynchronization)
            {
                // The security snapshot needs only a non-zero flag byte, not a particular consumer
                // type.
                await RequestSecuritySnapshotAsync(state.Symbol).ConfigureAwait(false);
                return;
            }

            if (!result.IsApplied)
                return;

            PublishQuoteToInstrument(state.Symbol, result);
        }

        private async Task PublishTickAsync(
            MarketDataState state,
            byte[] payload)
        {
            PropTickDecodeResult result;
            lock (state.Sync)
            {
                // Decoding runs under the same lock as the resets on the subscription path.
                result = state.TickDecoder.Decode(payload);
            }

            if (result.RequiresResynchronization)
            {
                // The trade snapshot request returns false without acting when there is no trade
                // consumer or no live connection.
                await RequestTradeSnapshotAsync(state.Symbol).ConfigureAwait(false);
                return;
            }

            if (!result.IsApplied)
                return;

            // The tick size is validated before scaling, e.g. RawPrice 101 with TickSize 0.5 gives
            // a price of 50.5, which is then passed to GetLongPrice.
            if (state.Symbol.TickSize <= decimal.Zero)
                throw new InvalidOperationException("A Prop symbol must have a positive price step.");

            decimal price = result.RawPrice * state.Symbol.TickSize;
            DateTime time = PropServerTimeConverter.ToUtc(result.Time);
            var tick = new Tick(
                state.Symbol,
                state.Symbol.GetLongPrice(price),
                result.Size,
                time,
                result.IsBuy ? OrderSide.Buy : OrderSide.Sell);
            _publishTick(state.Symbol, tick);

            // Only the first published tick per symbol id is logged, keyed by the decoder's symbol
            // id.
            if (_publishedTickSymbols.TryAdd(result.SymbolId, 0))
            {
                ProgramCore.LogManager.Logging(
                    AppNotification.PropTickPublished,
                    new object[]
                    {
                        result.SymbolId,
                        result.Sequence,
                        time,
                        tick.Price,
                        tick.Quantity,
                        tick.OrderSide
                    });
            }
        }

        /// <summary>
        /// Resets the tick decoder and resends the current flags; it needs at least one trade
        /// consumer and a live connection, otherwise it returns false.
        /// </summary>
        private async Task<bool> RequestTradeSnapshotAsync(Symbol symbol)
        {
            var cancellationToken = _dispatchCancellationToken;
            if (!TryResolve(symbol, out int instrumentId, out MarketDataState? state))
                return false;

            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!_subscriptions.TryGetValue(instrumentId, out SubscriptionState? subscription) ||
                    subscription.TradeConsumers == 0 ||
                    !TryGetActiveConnection(out var connection))
                {
                    return false;
                }

                lock (state!.Sync)
                {
                    state.TickDecoder.Reset();
                }

                await connection!.SendAsync(
                    PropMarketDataProtocol.WriteSubscription(instrumentId, subscription.Flags),
                    cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _subscriptionGate.Release();
            }
        }

        /// <summary>
        /// Resets the security decoder and resends the current flags; it needs a ledger entry with
        /// non-zero flags and a live connection.
        /// </summary>
        private async Task<bool> RequestSecuritySnapshotAsync(Symbol symbol)
        {
            var cancellationToken = _dispatchCancellationToken;
            if (!TryResolve(symbol, out int instrumentId, out MarketDataState? state))
                return false;

            await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!_subscriptions.TryGetValue(instrumentId, out SubscriptionState? subscription) ||
                    subscription.Flags == 0 ||
                    !TryGetActiveConnection(out var connection))
                {
                    return false;
                }

                lock (state!.Sync)
                {
                    state.SecurityDecoder.Reset();
                }

                await connection!.SendAsync(
                    PropMarketDataProtocol.WriteSubscription(instrumentId, subscription.Flags),
                    cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _subscriptionGate.Release();
            }
        }
    }
}
