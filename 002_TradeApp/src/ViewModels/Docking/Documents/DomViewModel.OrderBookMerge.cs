/*
 * Keeps the DOM's local order book by folding exchange snapshots and incremental updates into
 * price buckets one RenderScalePrice wide, then rebuilds the render elements of changed visible
 * quotes. RestartOrderBook runs on the UI thread: it drops pending updates, resets state, and
 * feeds the current snapshot and the cutoff extra snapshot through UpdateOrderBookBySnapshot. That
 * method rounds bids down and asks up into buckets, tracks best and worst prices, and refreshes
 * _workingQuotes. Bids and Asks are changed under OrderBookSyncRoot, and the working quote window
 * under _workingQuotesLock. When the render scale changes, UpdateOrderBookByRenderScalePrice
 * re-buckets the stored volumes; the file also builds grid line prices and prices stop orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EnumsNET;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Indicators;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender,
        IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender,
        ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener,
        IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener,
        IAuctionInfoListener, IPropBraroroPortfolioListener
    {
        /// <summary>
        /// Picks a readable grid step near DomScalePrice from the 1-2-5 series. For example,
        /// domStep 37 gives base 10 and candidates 20 and 50; 37 is 13 from 50 and 17 from 20, so
        /// 50 wins, and a tie also goes to the larger step. Lines are placed every majorStep across
        /// the visible price span, each snapped to the nearest RenderScalePrice multiple. A line
        /// whose unsnapped price is a multiple of minorGridInterval (five majorSteps) goes into
        /// MajorGridPrices, and every other line goes into MinorGridPrices.
        /// </summary>
        private void UpdateMinorAndMajorGridPrices()
        {
            using (_gridPricesLock.EnterScope())
            {
                // The count stays zero when there is no symbol, when both grid display and grid
                // price mode are off, or when no quotes area is attached, so the lists below end
                // up empty.
                var priceCount = Symbol != null &&
                                 (ProgramCore.ConfigManager.DOM.ShowGrid || ProgramCore.ConfigManager.DOM.GridPriceMode != DOMGridPriceMode.Disabled)
                    ? OwnerWindow?.QuotesArea?.PriceCount ?? 0
                    : 0;

                // Skips rebuilding only when nothing would be drawn and both lists are already
                // empty; otherwise empty new lists replace stale ones.
                if (priceCount == 0 && MajorGridPrices.Count == 0 && MinorGridPrices.Count == 0)
                    return;

                var newMajorGridPrices = new List<long>();
                var newMinorGridPrices = new List<long>();

                if (Symbol != null && priceCount != 0 && SymbolScalePrice > 0)
                {
                    // Clamps the step to at least 1 so the power-of-ten search below starts from a
                    // valid base.
                    var domStep = Math.Max(1, DomScalePrice);
                    var domBase = 1L;
                    // Finds the largest power of ten not above domStep, for example 100 for a
                    // domStep of 370.
                    while (domBase * 10 <= domStep)
                        domBase *= 10;

                    var finestGridStep = domBase;
                    var nextNiceGridStep = domBase * 2;
                    if (domStep >= nextNiceGridStep)
                    {
                        finestGridStep = nextNiceGridStep;
                        nextNiceGridStep = domBase * 5;
                    }

                    if (domStep >= nextNiceGridStep)
                    {
                        finestGridStep = nextNiceGridStep;
                        nextNiceGridStep = domBase * 10;
                    }

                    var gridStepDistance = domStep - finestGridStep < nextNiceGridStep - domStep
                        ? finestGridStep
                        : nextNiceGridStep;
                    // Int128 keeps the products and the span arithmetic below from overflowing
                    // long before the results are clamped and cast back.
                    var minorStep = (Int128)gridStepDistance * SymbolScalePrice;
                    var majorStep = 10 * minorStep;
                    var minorGridInterval = 50 * minorStep;

                    // The local named middlePrice holds the render bucket width, and
                    // startCenterPrice holds the centre of the view.
                    var middlePrice = RenderScalePrice;
                    var startCenterPrice = MiddlePrice;
                    // The visible span reaches priceCount buckets on each side of the centre
                    // price.
                    var radius = (Int128)priceCount * (Int128)middlePrice;
                    // The upper bound is capped just past long.MaxValue, and the lower bound is
                    // floored at zero, so every accepted line fits the long cast below.
                    var startPrice = Int128.Min(long.MaxValue + (Int128)1, startCenterPrice + radius);
                    var endPrice = Int128.Max(0, startCenterPrice - radius);

                    // Normalize downward to the nearest multiple of the naturally aligned major grid step.
                    // If the outer DOM bound falls between grid lines, render the next major line inside the viewport.
                    var centerPrice = endPrice - (endPrice % majorStep);
                    while (centerPrice < startPrice)
                    {
                        // Rounds to the nearest bucket with halves going up: for width 10 and
                        // price 1235, the remainder is 5 and 5 >= 10 - 5, so the result is 1240.
                        var quotantPrice = centerPrice % middlePrice;
                        var resultPrice = centerPrice - quotantPrice;
                        if (quotantPrice >= middlePrice - quotantPrice)
                            resultPrice += middlePrice;

                        // A snapped price can leave the visible range, so only prices inside
                        // [endPrice, startPrice) are kept.
                        if (resultPrice >= endPrice && resultPrice < startPrice)
                        {
                            if (centerPrice % minorGridInterval == 0)
                                newMajorGridPrices.Add((long)resultPrice);
                            else
                                newMinorGridPrices.Add((long)resultPrice);
                        }

                        // Stops once the next step would reach startPrice, which also keeps
                        // centerPrice from climbing past the capped bound.
                        if (majorStep >= startPrice - centerPrice)
                            break;

                        centerPrice += majorStep;
                    }
                }

                // The lists are replaced whole, not edited in place, while _gridPricesLock is
                // still held.
                MajorGridPrices = newMajorGridPrices;
                MinorGridPrices = newMinorGridPrices;
            }
        }

        /// <summary>
        ///     Posts an update of the Orderbook by snapshot to the UI thread.
        /// </summary>
        private void UpdateOrderBookBySnapshot()
        {
            // Queues RestartOrderBook to run later on the Avalonia UI thread; this call returns
            // before the rebuild happens.
            Avalonia.Threading.Dispatcher.UIThread.Post(RestartOrderBook);
        }

        /// <summary>
        ///     Builds the render element of a quote at the given price.
        /// </summary>
        /// <param name="price">Quote price.</param>
        /// <param name="refreshPriceText">If true, the cached price text is rebuilt.</param>
        /// <param name="useCrossVolume">If true, the cross visible volume is shown.</param>
        private QuoteRenderElement GetQuoteRenderElement(long price, bool refreshPriceText, bool useCrossVolume)
        {
            // A price can have both a bid and an ask bucket, and DomRange.SelectQuoteRange picks
            // which one supplies the volume. Kucoin and BinanceAlpha are flagged as merged-quote
            // exchanges for that choice.
            Int128 volume = 0;
            string priceText = null;
            var volumeInDollars = UserSettings.GeneralConfig.EffectiveVolumeInDollars;

            // A missing bucket leaves the out variable null, and SelectQuoteRange receives that
            // null.
            Bids.TryGetValue(price, out var bidRange);
            Asks.TryGetValue(price, out var askRange);

            var exchange = Symbol?.Exchange;
            var isMergedQuoteExchange = exchange == ExchangeType.Kucoin || exchange == ExchangeType.BinanceAlpha;
            var range = DomRange.SelectQuoteRange(bidRange, askRange, useCrossVolume, isMergedQuoteExchange);

            if (range != null)
            {
                // The volume is read in money or in base units, and as cross-visible volume when
                // cross volume is requested.
                volume = volumeInDollars
                    ? useCrossVolume ? range.CrossVisibleVolumeVoluneInMoney : range.VolumeVoluneInMoney
                    : (Int128)(useCrossVolume ? range.CrossVisibleVolume : range.Volume);

                // Price text is cached on the range and rebuilt only when the cache is empty or a
                // refresh is forced, for example after accuracy settings change.
                if (range.PriceStr == null || refreshPriceText)
                {
                    range.PriceStr = TextUtility.ValueToText(price, Symbol.TickSizeCount, false, RenderScaleAccuracy, true,
                        ProgramCore.ConfigManager.DOM.MinimalShortSymbolsCount);
                }

                priceText = range.PriceStr;
            }

            // When no bucket exists at this price, the text is formatted fresh on every call
            // because there is nowhere to cache it.
            priceText ??= TextUtility.ValueToText(price, Symbol.TickSizeCount, false, RenderScaleAccuracy, true,
                ProgramCore.ConfigManager.DOM.MinimalShortSymbolsCount);

            // Empty levels get a price-only element with no volume text.
            if (volume == 0)
            {
                return new QuoteRenderElement(price, priceText, 0, string.Empty, QuoteType.None,
                    UserSettings.GeneralConfig.EffectiveVolumeInDollars, 0, string.Empty, 0, string.Empty);
            }

            var sizeCount = UserSettings.GeneralConfig.EffectiveVolumeInDollars ? Symbol.MoneySizeCount : Symbol.StepSizeCount;
            var minimizeVolume = UserSettings.GeneralConfig.MinimizeVolume;
            var volumeAccuracy = UserSettings.GeneralConfig.GetAccuracy(UserSettings.GeneralConfig.EffectiveVolumeInDollars);
            var volumeText = TextUtility.ValueToText(volume, sizeCount, minimizeVolume, volumeAccuracy, false, 0);

            // Without auction support, one combined volume is shown and the bid and ask columns
            // stay empty.
            if (!Symbol.OrderBook.IsAuctionSupported)
            {
                return new QuoteRenderElement(price, priceText, volume, volumeText, QuoteType.None,
                    UserSettings.GeneralConfig.EffectiveVolumeInDollars, 0, string.Empty, 0, string.Empty);
            }

            Int128 bidVolume = 0;
            var bidVolumeText = string.Empty;
            Int128 askVolume = 0;
            var askVolumeText = string.Empty;

            // In auction mode the bid column reuses the selected volume whenever the bid bucket
            // has positive volume, even if SelectQuoteRange picked the ask bucket.
            if (bidRange?.Volume > 0)
            {
                bidVolume = volume;
                bidVolumeText = volumeText;
            }

            if (Asks.TryGetValue(price, out var auctionAskRange) && auctionAskRange?.Volume > 0)
            {
                // The ask column always uses the ask bucket's own volume, not cross-visible
                // volume. Its text is formatted only when the bid column already holds the shared
                // volumeText.
                askVolume = volumeInDollars ? auctionAskRange.VolumeVoluneInMoney : auctionAskRange.Volume;
                askVolumeText = bidVolume == 0
                    ? volumeText
                    : TextUtility.ValueToText(askVolume, sizeCount, minimizeVolume, volumeAccuracy, false, 0);
            }

            return new QuoteRenderElement(price, priceText, volume, volumeText, QuoteType.None,
                UserSettings.GeneralConfig.EffectiveVolumeInDollars, bidVolume, bidVolumeText, askVolume, askVolumeText,
                false, range?.GetVolumeSide(Symbol.Exchange));
        }

        /// <summary>
        ///     Drops the accumulated updates and rebuilds the Orderbook from the current snapshot.
        /// </summary>
        private void RestartOrderBook()
        {
            // Pending diffs are dropped before the snapshot is applied, so updates from the old
            // sequence cannot land on the rebuilt book.
            _pendingOrderBookUpdates.Clear();
            ResetOrderBookParameters();
            // Clearing the update id lets the snapshot's LastUpdateId become the new baseline when
            // UpdateOrderBookBySnapshot stores it.
            _lastUpdateId = 0;
            ApplyCurrentOrderBookSnapshot();
            // The outdated flag is cleared only after the snapshot has been merged, and the middle
            // price is then recomputed from the new best prices.
            _isOrderBookOutdated = false;
            RecalculateMiddlePrice();
            EnsureSynchronizedVisibleQuotesCapacity(false);
        }

        /// <summary>
        ///     Applies the current snapshot of the symbol's Orderbook and its cutoff extra snapshot.
        /// </summary>
        /// <returns>True if the orderbook has been updated; otherwise, false.</returns>
        private bool ApplyCurrentOrderBookSnapshot()
        {
            var symbol = Symbol;
            if (symbol == null)
                return false;

            // With &=, the result is true only if both the current snapshot and the cutoff
            // snapshot changed the book. With no cutoff snapshot, the result is the main
            // snapshot's alone.
            var isUpdated = UpdateOrderBookBySnapshot(symbol.OrderBook.GetCurrentSnapshot());

            var cutoffSnapshot = symbol.OrderBook.GetCutoffExtraSnapshot();
            if (cutoffSnapshot != null)
                isUpdated &= UpdateOrderBookBySnapshot(cutoffSnapshot);

            return isUpdated;
        }

        /// <summary>
        ///     Updates local orderbook data with a snapshot.
        /// </summary>
        /// <param name="snapshot">Orderbook snapshot data.</param>
        /// <returns>True if the orderbook has been updated; otherwise, false.</returns>
        private bool UpdateOrderBookBySnapshot(OrderBookUpdate snapshot)
        {
            // The visible quote window must exist before merging, because changed prices are
            // collected only for keys already in _workingQuotes.
            if (_workingQuotes.Count == 0)
                EnsureSynchronizedVisibleQuotesCapacity();

            var symbol = Symbol;
            // A LastUpdateId of zero is treated as no data, and the book is left untouched.
            if (snapshot.LastUpdateId == 0 || symbol == null)
                return false;

            // BinanceAlpha updates carry a versioned visibility price, and an update with an older
            // version is ignored. Every other exchange uses the last tick price as the visibility
            // price.
            if (snapshot is BinanceAlphaSpotOrderBookUpdate alphaUpdate)
            {
                if (alphaUpdate.VisibilityVersion >= _visibilityVersion)
                {
                    _visibilityPrice = alphaUpdate.VisibilityPrice.GetValueOrDefault();
                    _visibilityVersion = alphaUpdate.VisibilityVersion;
                }
            }
            else
            {
                _visibilityPrice = symbol.OrderBook.LastTickPrice;
            }

            // For an incremental update after a scale change on the same symbol, the existing
            // buckets are re-bucketed first, so old and new volumes share one bucket width. Full
            // snapshots skip this because they clear the book anyway.
            if (!snapshot.IsSnapshot && _mergedScalePrice != RenderScalePrice && _mergedSymbol == symbol)
                UpdateOrderBookByRenderScalePrice();

            _mergedScalePrice = RenderScalePrice;

            var accuracy = symbol.StepSize;
            var finalScalePrice = _mergedScalePrice;

            if (snapshot.IsSnapshot)
            {
                // This reset also clears _mergedSymbol in ResetVisibleQuotesWindow, so the symbol
                // is rebound right after it.
                ResetOrderBookParameters();
                _mergedSymbol = symbol;
            }

            // _visibleBestPrices is non-null only for combined order books, as set in
            // ResetOrderBookParameters. Regular updates are applied to it first, and the visible
            // bounds from both before and after that are passed to PrepareUpdateForDOM.
            if (_visibleBestPrices.HasValue)
            {
                var freqContext = _visibleBestPrices.Value;

                if (snapshot.IsExtraUpdate)
                {
                    snapshot = symbol.OrderBook.PrepareExtraUpdateForDOM(
                        snapshot,
                        freqContext.LowestBid,
                        freqContext.HighestAsk);
                }
                else
                {
                    var snapshotVisibleBestBid = freqContext.LowestBid;
                    var snapshotVisibleBestAsk = freqContext.HighestAsk;
                    freqContext.Apply(snapshot);
                    snapshot = symbol.OrderBook.PrepareUpdateForDOM(
                        snapshot,
                        freqContext.LowestBid,
                        freqContext.HighestAsk,
                        snapshotVisibleBestBid,
                        snapshotVisibleBestAsk);
                }
            }

            var isOrderBookUpdated = false;
            var asks = snapshot.Asks;
            var bids = snapshot.Bids;

            lock (OrderBookSyncRoot)
            {
                foreach (var bid in bids)
                {
                    // Bids round down to their bucket: with a scale of 100, price 1234 goes to
                    // bucket 1200.
                    var priceStep = bid.Price / finalScalePrice * finalScalePrice;
                    isOrderBookUpdated = true;

                    if (!Bids.TryGetValue(priceStep, out var range))
                    {
                        range = new BidRange(priceStep, finalScalePrice);
                        Bids.Add(priceStep, range); // Add the new range if it doesn't exits
                    }

                    // The raw price is passed along with the bucket, so the range can keep volume
                    // per exact price inside the bucket.
                    range.UpdateVolume(bid.Price, bid.Quantity, symbol);

                    // Processing large prints notifications
                    ProgramCore.NotificationProvider.TriggerBigVolumeNotification(range, symbol, this);

                    // A bucket whose volume falls below one StepSize counts as empty and is
                    // removed. Best and worst prices are rescanned from the remaining keys only
                    // when the removed key was one of them.
                    if (range.Volume < accuracy)
                    {
                        Bids.Remove(priceStep);

                        if (Bids.Keys.Count > 0)
                        {
                            if (BestBid == priceStep)
                                BestBid = Bids.Keys.Max();

                            if (WorstBid == priceStep)
                                WorstBid = Bids.Keys.Min();
                        }
                        else
                        {
                            // An empty bid side falls back to sentinels, so comparisons such as
                            // BestBid > BestAsk stay false.
                            BestBid = long.MinValue;
                            WorstBid = long.MaxValue;
                        }
                    }
                    else
                    {
                        if (BestBid < priceStep)
                            BestBid = priceStep;

                        if (WorstBid > priceStep)
                            WorstBid = priceStep;
                    }

                    // Only prices inside the visible window are queued for re-rendering.
                    if (_workingQuotes.ContainsKey(priceStep))
                        _changedQuotePrices.Add(priceStep);
                }

                foreach (var ask in asks)
                {
                    // Asks round up to their bucket: with a scale of 100, price 1234 goes to 1300
                    // and price 1200 stays at 1200.
                    var priceStep = (ask.Price + finalScalePrice - 1) / finalScalePrice * finalScalePrice;
                    isOrderBookUpdated = true;

                    if (!Asks.TryGetValue(priceStep, out var range))
                    {
                        range = new AskRange(priceStep, finalScalePrice);
                        Asks.Add(priceStep, range); // Add the new range if it doesn't exits
                    }

                    range.UpdateVolume(ask.Price, ask.Quantity, symbol);

                    // Processing large prints notifications
                    ProgramCore.NotificationProvider.TriggerBigVolumeNotification(range, symbol, this);

                    // Same empty-bucket rule as bids, but on the ask side the best price is the
                    // minimum and the worst is the maximum.
                    if (range.Volume < accuracy)
                    {
                        Asks.Remove(priceStep);

                        if (Asks.Keys.Count > 0)
                        {
                            if (BestAsk == priceStep)
                                BestAsk = Asks.Keys.Min();

                            if (WorstAsk == priceStep)
                                WorstAsk = Asks.Keys.Max();
                        }
                        else
                        {
                            BestAsk = long.MaxValue;
                            WorstAsk = long.MinValue;
                        }
                    }
                    else
                    {
                        if (BestAsk > priceStep)
                            BestAsk = priceStep;

                        if (WorstAsk < priceStep)
                            WorstAsk = priceStep;
                    }

                    if (_workingQuotes.ContainsKey(priceStep))
                        _changedQuotePrices.Add(priceStep);
                }

                // For books that allow crossing, best and worst prices are recomputed from
                // cross-visible volume, which overwrites the values just tracked above.
                if (symbol.OrderBook.IsAllowCrossed)
                    UpdateCrossOrderBookByVisibilityPrice(symbol, true);
            }

            // Changed quotes are rebuilt using cross volume whenever crossing is allowed. The
            // window is stamped with the current generation, so a reset in between is detectable.
            using (_workingQuotesLock.EnterScope())
            {
                foreach (var quotePrice in _changedQuotePrices)
                    _workingQuotes[quotePrice] = GetQuoteRenderElement(quotePrice, false, symbol.OrderBook.IsAllowCrossed);

                _workingQuotes.BestAsk = BestAsk;
                _workingQuotes.BestBid = BestBid;
                _workingQuotes.AuctionMode = AuctionMode;
                _workingQuotes.AuctionPrice = GetAuctionPrice(finalScalePrice);
                _workingQuotes.Symbol = _mergedSymbol;
                _workingQuotes.RenderScalePrice = _mergedScalePrice;
                _workingQuotes.OrderBookGeneration = Volatile.Read(ref _visibleQuotesGeneration);
                _workingQuotesChanged = true;
            }

            _changedQuotePrices.Clear();

            // Extra updates do not move the sequence id, so regular diffs keep chaining from the
            // last regular update.
            if (!snapshot.IsExtraUpdate)
                _lastUpdateId = snapshot.LastUpdateId;

            if (snapshot.IsSnapshot)
            {
                IsSnapshotProcessed = true;
                UpdateBackground();
            }

            // A crossed book on an exchange without auctions, other than Kucoin, is discarded.
            // Zeroing _lastUpdateId forces the next data to rebuild it, and the method reports no
            // update.
            if (BestBid > BestAsk && !symbol.OrderBook.IsAuctionSupported && symbol.Exchange != ExchangeType.Kucoin)
            {
                ResetOrderBookParameters();
                _lastUpdateId = 0;
                isOrderBookUpdated = false;
            }

            return isOrderBookUpdated;
        }

        private bool TradingIsDisabled()
        {
            // Trading is reported as blocked only when a trading indicator state is active and the
            // book is in auction mode. In that case a toast is published.
            if (TradingIndicator == IndicatorState.None || !AuctionMode)
                return false;

            ProgramCore.Notifier.PublishToast(AppNotification.AuctionTradingModeBlocked, Symbol?.Title ?? string.Empty);
            return true;
        }

        /// <summary>
        ///     Gets the auction price aligned to the current tick grid.
        /// </summary>
        private long? GetAuctionPrice(long finalScalePrice)
        {
            // Rounds down the same way bids are bucketed, so 1234 at a scale of 100 gives 1200. It
            // returns null outside auction mode, without an auction price, or for a non-positive
            // scale.
            var symbol = Symbol;

            if (symbol?.AuctionPrice is not { } auctionPrice ||
                finalScalePrice <= 0 ||
                !AuctionMode)
            {
                return null;
            }

            return auctionPrice / finalScalePrice * finalScalePrice;
        }

        /// <summary>
        ///     Updates the Orderbook by the recalculated by Visibility Price.
        /// </summary>
        /// <param name="symbol">Symbol.</param>
        /// <param name="addToVisible">If true, changed visible quotes are marked for re-rendering. Default: false.</param>
        private void UpdateCrossOrderBookByVisibilityPrice(Symbol symbol, bool addToVisible = false)
        {
            // Every bucket recomputes its visible volume against _visibilityPrice. The best bid is
            // the highest bid bucket with positive cross-visible volume, the best ask is the
            // lowest such ask bucket, and sentinels remain when none qualify. Both callers hold
            // OrderBookSyncRoot, and the result overwrites any best and worst prices computed
            // earlier.
            var cross = long.MinValue;
            var worstCross = long.MaxValue;

            // Handle bids
            foreach (var (logBid, data) in Bids)
            {
                // Changed buckets are queued for re-rendering only when asked and only if they are
                // visible. The re-bucketing path passes false and then rebuilds the window itself.
                if (data.UpdateVisibleVolume(_visibilityPrice, true, symbol, symbol.Exchange == ExchangeType.BinanceAlpha) &&
                    addToVisible &&
                    _workingQuotes.ContainsKey(logBid))
                {
                    _changedQuotePrices.Add(logBid);
                }

                if (data.CrossVisibleVolume > 0)
                {
                    if (logBid > cross) cross = logBid;
                    if (logBid < worstCross) worstCross = logBid;
                }
            }

            var logCross = long.MaxValue;
            var worstLogCross = long.MinValue;

            // Handle asks
            foreach (var (logAsk, data) in Asks)
            {
                if (data.UpdateVisibleVolume(_visibilityPrice, false, symbol, symbol.Exchange == ExchangeType.BinanceAlpha) &&
                    addToVisible &&
                    _workingQuotes.ContainsKey(logAsk))
                {
                    _changedQuotePrices.Add(logAsk);
                }

                if (data.CrossVisibleVolume > 0)
                {
                    if (logAsk < logCross) logCross = logAsk;
                    if (logAsk > worstLogCross) worstLogCross = logAsk;
                }
            }

            BestBid = cross;
            WorstBid = worstCross;
            BestAsk = logCross;
            WorstAsk = worstLogCross;
        }

        /// <summary>
        ///     Invalidates the symbol-bound read model and starts a new visible-quotes generation.
        /// </summary>
        private void ResetVisibleQuotesWindow()
        {
            // Bumping the generation marks quotes stamped earlier as stale. The published quotes
            // are swapped to the empty set, so readers stop seeing the old symbol's book.
            using (_workingQuotesLock.EnterScope())
            {
                _mergedSymbol = null;
                Interlocked.Increment(ref _visibleQuotesGeneration);
                Volatile.Write(ref _publishedQuotes, EmptyVisibleQuotes);
                _workingQuotesChanged = false;
            }
        }

        /// <summary>
        ///     Clears the private Orderbook parameters.
        /// </summary>
        private void ResetOrderBookParameters()
        {
            ResetVisibleQuotesWindow();
            // Cancels scheduled large-print work that would otherwise refer to ranges about to be
            // cleared.
            _largePrintScheduler.Cancel();

            // With no symbol, the previous _visibleBestPrices is kept rather than cleared.
            if (Symbol != null)
                _visibleBestPrices = Symbol.OrderBook.IsCombined ? new OrderBookPriceSet() : null;

            lock (OrderBookSyncRoot)
            {
                Bids.Clear();
                Asks.Clear();
            }

            // The sentinels stand for an empty side: best bid is the lowest possible value and
            // best ask the highest, so any real price replaces them.
            BestAsk = long.MaxValue;
            BestBid = long.MinValue;
            WorstBid = long.MaxValue;
            WorstAsk = long.MinValue;

            using (_workingQuotesLock.EnterScope())
            {
                _workingQuotes.BestBid = BestBid;
                _workingQuotes.BestAsk = BestAsk;
                _workingQuotes.Symbol = null;
            }
        }

        /// <summary>
        ///     Updates the Orderbook by the new Render Scale Price.
        /// </summary>
        private void UpdateOrderBookByRenderScalePrice()
        {
            // The scale and sentinels are updated even when the symbol is null and the method
            // returns early.
            _mergedScalePrice = RenderScalePrice;

            BestAsk = long.MaxValue;
            BestBid = long.MinValue;
            WorstBid = long.MaxValue;
            WorstAsk = long.MinValue;

            var currAsks = Asks;
            var currBids = Bids;
            var symbol = Symbol;

            if (symbol == null)
                return;

            var accuracy = symbol.StepSize;
            var finalScalePrice = _mergedScalePrice;

            // New dictionaries are filled outside the lock and swapped in afterwards, so code
            // holding OrderBookSyncRoot sees either the old or the new book, never a half-built
            // one.
            var tempBids = new Dictionary<long, BidRange>();
            var tempAsks = new Dictionary<long, AskRange>();

            // Variables for bids
            var bestBid = long.MinValue;
            var worstBid = long.MaxValue;

            // Variables for asks
            var bestAsk = long.MaxValue;
            var worstAsk = long.MinValue;

            foreach (var bid in currBids)
            {
                var bidRange = bid.Value;
                var startBidPrice = bidRange.StartPrice;

                foreach (var (priceDeviation, quote) in bidRange.EnumerateVolumes())
                {
                    // Bid ranges store per-price offsets above StartPrice, and ask ranges store
                    // them below it, which is why the ask loop subtracts instead.
                    var currBidPrice = startBidPrice + priceDeviation;
                    // Bids round down by modulo: with a new scale of 50, price 1234 has remainder
                    // 34 and lands in 1200.
                    var priceStep = currBidPrice - currBidPrice % finalScalePrice;

                    if (!tempBids.TryGetValue(priceStep, out var range))
                        tempBids[priceStep] = range = new BidRange(priceStep, finalScalePrice);

                    range.UpdateVolume(currBidPrice, quote, symbol);
                }
            }

            // Empty buckets are collected first and removed after the loop, because a Dictionary
            // cannot be changed while it is being enumerated.
            var emptyRanges = new List<long>();
            foreach (var (priceStep, range) in tempBids)
            {
                if (range.Volume < accuracy)
                {
                    emptyRanges.Add(priceStep);
                    continue;
                }

                if (priceStep > bestBid)
                    bestBid = priceStep;

                if (priceStep < worstBid)
                    worstBid = priceStep;
            }

            foreach (var priceStep in emptyRanges)
                tempBids.Remove(priceStep);

            // Bid orderbook calculation is finished here
            if (tempBids.Count == 0)
            {
                BestBid = long.MinValue;
                WorstBid = long.MaxValue;
            }
            else
            {
                BestBid = bestBid;
                WorstBid = worstBid;
            }

            foreach (var ask in currAsks)
            {
                var askRange = ask.Value;
                var startAskPrice = askRange.StartPrice;

                foreach (var (priceDeviation, quote) in askRange.EnumerateVolumes())
                {
                    // Get the discrete ask price
                    var currAskPrice = startAskPrice - priceDeviation;
                    // The next nearest integer
                    var priceMod = currAskPrice % finalScalePrice;
                    // Asks round up to the next multiple: with a scale of 50, price 1234 has
                    // remainder 34 and moves up 16 to 1250.
                    var priceStep = priceMod == 0 ? currAskPrice : currAskPrice + (finalScalePrice - priceMod);

                    if (!tempAsks.TryGetValue(priceStep, out var range))
                        tempAsks[priceStep] = range = new AskRange(priceStep, finalScalePrice);

                    range.UpdateVolume(currAskPrice, quote, symbol);
                }
            }

            emptyRanges.Clear();
            foreach (var (priceStep, range) in tempAsks)
            {
                if (range.Volume < accuracy)
                {
                    emptyRanges.Add(priceStep);
                    continue;
                }

                if (priceStep < bestAsk)
                    bestAsk = priceStep;

                if (priceStep > worstAsk)
                    worstAsk = priceStep;
            }

            foreach (var priceStep in emptyRanges)
                tempAsks.Remove(priceStep);

            if (tempAsks.Count == 0)
            {
                BestAsk = long.MaxValue;
                WorstAsk = long.MinValue;
            }
            else
            {
                BestAsk = bestAsk;
                WorstAsk = worstAsk;
            }

            lock (OrderBookSyncRoot)
            {
                Bids = tempBids;
                Asks = tempAsks;

                // Crossed books recompute best and worst prices from visibility, without queuing
                // changes, because the window is rebuilt right after.
                if (symbol.OrderBook.IsAllowCrossed)
                    UpdateCrossOrderBookByVisibilityPrice(symbol);
            }

            EnsureSynchronizedVisibleQuotesCapacity();
        }

        /// <summary>
        ///     Gets the Current Price of the symbol.
        /// </summary>
        private void UpdateCurrentPrice()
        {
            // -1 marks that no owner window could supply a current price.
            CurrentPrice = OwnerWindow?.UpdateCurrentPrice() ?? -1L;
        }

        /// <summary>
        ///     Updates local tick data with new tick data.
        /// </summary>
        /// <param name="tick">Tick data.</param>
        private void UpdateTick(Tick tick)
        {
            if (Symbol == null)
                return;

            // WorstAsk holds long.MinValue when there are no asks, so the checks require a real
            // positive ask before dividing by it.
            if (DealsSettings.MaxQuantity < tick.Quantity && WorstAsk > 0 && WorstAsk != long.MinValue)
            {
                // The volume is the smaller of the minimum notional divided by the worst ask
                // (integer division) and the minimum quantity in long units.
                var cVolum = Math.Min(Symbol.MinNotional / WorstAsk, Symbol.GetLongQuantity(Symbol.MinQuantity));
                OnDealElementsSettingsChanged(cVolum, tick.Quantity);
            }

            // Process Clusters
            AddClusterTick(tick);
            UpdateBackground();
        }

        /// <summary>
        ///     Adds a tick to the clusters.
        /// </summary>
        /// <param name="tick"></param>
        private void AddClusterTick(Tick tick)
        {
            ClustersElements.AddTick(tick);
        }

        /// <summary>
        ///     Updates open order parameters based on the current trading indicator state (SL/TP or Trigger mode).
        /// </summary>
        /// <param name="finalSide">Final order side.</param>
        /// <param name="finalSnapPrice">Final snap price.</param>
        /// <param name="tpPriceLong">Take profit price in long, passed by ref.</param>
        /// <param name="slPriceLong">Stop-loss price in long, passed by ref.</param>
        /// <param name="orderType">Order type, passed by ref.</param>
        private void HandleTradingIndicatorUpdate(
            OrderSide finalSide,
            long finalSnapPrice,
            ref long? tpPriceLong,
            ref long? slPriceLong,
            ref OrderType orderType)
        {
            // The two flags are checked independently, so when both are set the Trigger branch
            // runs last and its prices and order type win. In both branches the snapped price
            // becomes the stop price.
            if (TradingIndicator.HasAnyFlags(IndicatorState.Stop))
            {
                slPriceLong = finalSnapPrice;
                tpPriceLong = CalculateOffsetStopPrice(finalSide, slPriceLong, ref orderType);
            }

            if (TradingIndicator.HasAnyFlags(IndicatorState.Trigger))
            {
                slPriceLong = finalSnapPrice;
                tpPriceLong = GetPriceWithSlippage(finalSide, slPriceLong, ref orderType);
            }
        }

        /// <summary>
        /// Returns the limit price paired with a stop price and sets the order type. StopMarket is
        /// chosen with no limit price only when the symbol allows it and the slippage is zero;
        /// otherwise the order becomes StopLimit.
        /// </summary>
        private long? CalculateOffsetStopPrice(OrderSide side, long? priceCentSize, ref OrderType orderType)
        {
            if (priceCentSize is null)
                return null;

            if (Symbol.AllowedOrderTypes.HasFlag(OrderType.StopMarket) &&
                UserSettings.TradingConfig.StopOrderSlippage == 0)
            {
                orderType = OrderType.StopMarket;
                return null;
            }

            orderType = OrderType.StopLimit; //For all other Exchanges

            var offset = UserSettings.TradingConfig.StopOrderSlippage;

            long offsetLong;

            if (UserSettings.TradingConfig.StopOrderSlippageMode == SlippageMode.Percent)
            {
                // Percent mode: a 0.5 slippage on price 20000 gives 0.5 * 20000 / 100 = 100. The
                // cast truncates, so small results can become zero.
                offset *= (decimal) priceCentSize.Value / 100;
                offsetLong = (long) offset;
            }
            else
            {
                // Tick mode scales the slippage by TickSize and then converts it to long price
                // units.
                offset = Symbol.TickSize * offset;
                offsetLong = Symbol.GetLongPrice(offset);
            }

            // A zero offset, from zero slippage or truncation, falls back to the validator's
            // offset price based on CurrentPrice, and the stop price is not used.
            if (offsetLong == 0)
            {
                priceCentSize = TradeApp.TradingSystem.Trading.OrderValidator.GetOffsetPrice(
                    Symbol,
                    side,
                    CurrentPrice);
            }
            else
            {
                // Sells move the limit price down and buys move it up: a buy stop at 20000 with
                // offset 100 gets a limit of 20100.
                var offsetSide = side == OrderSide.Sell ? -offsetLong : offsetLong;
                priceCentSize += offsetSide;
            }

            return priceCentSize;
        }
    }
}
