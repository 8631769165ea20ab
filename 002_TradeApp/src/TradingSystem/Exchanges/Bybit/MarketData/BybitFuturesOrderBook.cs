/*
 * Keeps the futures order book for one symbol on top of ExtraOrderBook, in either a plain mode or
 * a combined mode read from the DOM config at start. In combined mode, handling a snapshot
 * subscribes to the extra order book stream, and stopping while processing unsubscribes from it.
 * Regular increments must pass the sequence checks in DiffValidateAsync before they are applied to
 * asks and bids. Updates flagged IsExtraUpdate skip those checks and go to ExtraDiffProcess. Extra
 * updates can also be buffered with PutExtraUpdate, merged into one, and handed out by
 * TakeExtraUpdate once the regular sequence has caught up.
 */
using static TradeApp.Core.ProgramCore;
using MessagePack;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData
{
    /// <summary>
    /// Bybit USDT-FUTURES order book.
    /// Specific behavior:
    /// Default depth at orderbook.200 stream.
    /// </summary>
    internal sealed class BybitFuturesOrderBook : ExtraOrderBook
    {
        /// <summary>
        /// Pending merged extra update, null when nothing is buffered; PutExtraUpdate fills it and
        /// TakeExtraUpdate clears it.
        /// </summary>
        private BybitOrderBookUpdate? _extraUpdate;
        /// <summary>
        /// Set in StartProcess; it decides IsCombined and which sides the balance methods sum.
        /// </summary>
        private BybitDomFuturesDepthType _currentDepthType;

        public BybitFuturesOrderBook(Symbol symbol)
            : base(symbol)
        { }

        public BybitDomFuturesDepthType CurrentDepthType
        {
            get => _currentDepthType;
            private set => _currentDepthType = value;
        }

        public override bool IsCombined => CurrentDepthType == BybitDomFuturesDepthType.Combined;

        public override void StartProcess()
        {
            // Read from the DOM settings for the symbol's exchange and symbol type before
            // base.StartProcess runs, so anything the base start triggers already sees the chosen
            // mode.
            CurrentDepthType = (BybitDomFuturesDepthType)((DOMExchangeBySymbolTypeConfig)(object)TradingCore.ExchangeStorage
                                                    .GetDOMConfig(Symbol.Exchange)
                                                    .GetSymbolTypeSettings(Symbol))
                                                    .DepthUpdateInfo
                                                    .DepthType;
            base.StartProcess();
        }

        public override void StopProcess(bool needClear = true)
        {
            if (IsProcessing)
            {
                // Only combined books subscribe to the extra stream in SnapshotProcess, so only
                // they unsubscribe here; the call is not awaited.
                if (IsCombined)
                {
                    Symbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.ExtraOrderBook));
                }
            }
            base.StopProcess(needClear);
        }

        public override OrderBookUpdate GetCurrentSnapshot()
        {
            // Wraps the current regular sides as a snapshot tagged with LastSequenceNumber as its
            // update id.
            return new BybitOrderBookUpdate
            {
                LastUpdateId = LastSequenceNumber,
                Asks = Asks,
                Bids = Bids,
                IsSnapshot = true
            };
        }

        public override OrderBookUpdate GetCutoffExtraSnapshot()
        {
            var minCuttedPriceByAsk = Asks;
            var minCuttedPriceByBid = Bids;
            // If either regular side is empty, the extra sides are returned whole; otherwise each
            // extra side is passed to its cutoff helper with the price of the last entry of the
            // matching regular side, e.g. regular asks ending at 105 give
            // CutoffExtraAsk(AsksExtra, 105).
            var (asks, bids) =
                minCuttedPriceByAsk.Length == 0 || minCuttedPriceByBid.Length == 0
                ? (AsksExtra, BidsExtra)
                : (
                    CutoffExtraAsk(AsksExtra, minCuttedPriceByAsk[^1].Price),
                    CutoffExtraBid(BidsExtra, minCuttedPriceByBid[^1].Price)
                );
            return new BybitOrderBookUpdate
            {
                Asks = asks,
                Bids = bids,
                LastUpdateId = LastSequenceNumber,
                IsExtraUpdate = true
            };
        }

        public override OrderBookUpdate PrepareExtraUpdateForDOM(OrderBookUpdate orderBookUpdate, long cutoffBid, long cutoffAsk)
        {
            // Extra updates are only cut, never extended as in PrepareUpdateForDOM; the result
            // keeps the source update id and is flagged IsExtraUpdate.
            var extendedAsks = CutoffExtraAsk(orderBookUpdate.Asks, cutoffAsk);
            var extendedBids = CutoffExtraBid(orderBookUpdate.Bids, cutoffBid);
            return new BybitOrderBookUpdate
            {
                LastUpdateId = orderBookUpdate.LastUpdateId,
                Asks = extendedAsks,
                Bids = extendedBids,
                IsExtraUpdate = true
            };
        }

        public override OrderBookUpdate PrepareUpdateForDOM(OrderBookUpdate orderBookUpdate, long cutoffBid, long cutoffAsk, long cutoffOldBid, long cutoffOldAsk)
        {
            // Each side is extended using both the new and the old cutoff, and IsSnapshot is
            // copied so a snapshot stays a snapshot after preparation.
            var extendedAsks = ExtendAskUpdate(orderBookUpdate.Asks, cutoffAsk, cutoffOldAsk);
            var extendedBids = ExtendBidUpdate(orderBookUpdate.Bids, cutoffBid, cutoffOldBid);

            return new BybitOrderBookUpdate
            {
                LastUpdateId = orderBookUpdate.LastUpdateId,
                Asks = extendedAsks,
                Bids = extendedBids,
                IsSnapshot = orderBookUpdate.IsSnapshot,
            };
        }

        public override long GetAsksBalances(bool inUsd)
        {
            // Combined mode sums the extra asks, otherwise the regular asks.
            var entries = CurrentDepthType == BybitDomFuturesDepthType.Combined
                ? AsksExtra
                : Asks;
            // The sum is kept in decimal and truncated when cast to long, e.g. quantities 1.5 and
            // 2.7 give 4.2 and return 4; a sum outside the long range throws OverflowException.
            decimal balances = 0;
            if (inUsd)
            {
                // In USD each quantity is multiplied by Symbol.GetRealPrice of its price before
                // summing.
                foreach (var ask in entries)
                    balances += (decimal)ask.Quantity * Symbol.GetRealPrice(ask.Price);
                return (long)balances;
            }

            foreach (var ask in entries)
                balances += (decimal)ask.Quantity;
            return (long)balances;
        }

        public override long GetBidsBalances(bool inUsd)
        {
            // Same choice and summing as GetAsksBalances, applied to the bid side.
            var entries = CurrentDepthType == BybitDomFuturesDepthType.Combined
                ? BidsExtra
                : Bids;
            decimal balances = 0;
            if (inUsd)
            {
                foreach (var bid in entries)
                    balances += (decimal)bid.Quantity * Symbol.GetRealPrice(bid.Price);
                return (long)balances;
            }

            foreach (var bid in entries)
                balances += (decimal)bid.Quantity;
            return (long)balances;
        }

        internal void PutExtraUpdate(BybitOrderBookUpdate extraUpdate)
        {
            // The first buffered update is stored unchanged.
            if (_extraUpdate == null)
            {
                _extraUpdate = extraUpdate;
                return;
            }
            // A later update absorbs the pending one through CombineUpdates and replaces it, so at
            // most one merged update is held.
            extraUpdate.CombineUpdates(_extraUpdate);
            _extraUpdate = extraUpdate;
        }

        internal BybitOrderBookUpdate? TakeExtraUpdate(long lastUpdateSequenceId)
        {
            BybitOrderBookUpdate? extraUpdate = null;
            if (_extraUpdate == null)
            {
                return extraUpdate;
            }

            // Released only when its SequenceId is at or below the given id, e.g. buffered 120
            // with 118 returns null and keeps it, while 120 returns it and empties the buffer.
            if (_extraUpdate.SequenceId <= lastUpdateSequenceId)
            {
                extraUpdate = _extraUpdate;
                _extraUpdate = null;
            }
            return extraUpdate;
        }

        protected override async Task<bool> DiffValidateAsync(OrderBookUpdate updateData)
        {
            // Without a snapshot, or when ShouldBeDropped says so against LastSequenceNumber, the
            // update is ignored with no restore.
            if (!SnapshotSet
                || updateData.ShouldBeDropped(LastSequenceNumber))
            {
                return false;
            }

            // Until the first increment is accepted, an update must pass
            // IsFirstProcessedIncrementUpdateValid, otherwise the book is restored with
            // InvalidFirstIncrement; after that this check is skipped.
            if (FirstIncrementSet
                || updateData.IsFirstProcessedIncrementUpdateValid(LastSequenceNumber))
            { }
            else
            {
                await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidFirstIncrement).ConfigureAwait(false);
                return false;
            }

            // This only applies once FirstIncrementSet is true, so the very first increment is not
            // checked by IsIncrementUpdateValid in the same call; a later failure restores with
            // InvalidIncrement.
            if (FirstIncrementSet && !updateData.IsIncrementUpdateValid(LastSequenceNumber))
            {
                await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidIncrement).ConfigureAwait(false);
                return false;
            }
            return true;
        }

        protected override async Task DiffProcessAsync(OrderBookUpdate updateData)
        {
            {
                // While the rate limiter ban is set, every update is dropped.
                if (IsRateLimiterBan)
                {
                    return;
                }
                // Extra updates skip sequence validation and leave LastSequenceNumber untouched.
                if (((BybitOrderBookUpdate)updateData).IsExtraUpdate)
                {
                    ExtraDiffProcess(updateData);
                    return;
                }

                if (!await DiffValidateAsync(updateData).ConfigureAwait(false))
                {
                    return;
                }
                // Recording the sequence and FirstIncrementSet makes the next call use the steady
                // IsIncrementUpdateValid check.
                LastSequenceNumber = updateData.LastUpdateId;
                FirstIncrementSet = true;
                // Each side is applied under its own lock and refreshes its best price field.
                QuotesUpdate(asks, updateData.Asks, AsksLock, ref _bestAsk);
                QuotesUpdate(bids, updateData.Bids, BidsLock, ref _bestBid);
                UpdateTime = DateTime.UtcNow;

                // The book passes if there is no ask or the best ask is not below the best bid; a
                // crossed book such as ask 99 with bid 100 is restored with BidAskOutOfSync.
                if (BestAsk == 0 || BestAsk >= BestBid)
                    return;

                await RestoreOrderBookAsync(OrderBookRestoreReasons.BidAskOutOfSync).ConfigureAwait(false);
            }
        }

        protected override void SnapshotProcess(OrderBookUpdate snapshotData)
        {
            // The combined subscription is requested before the base handles the snapshot; the
            // call is not awaited.
            if (IsCombined)
            {
                Symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.ExtraOrderBook), false);
            }
            base.SnapshotProcess(snapshotData);
        }
    }
}
