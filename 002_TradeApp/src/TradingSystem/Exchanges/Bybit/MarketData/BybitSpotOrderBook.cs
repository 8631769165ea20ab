/*
 * Keeps a spot order book that only accepts incremental updates once a snapshot is set and the
 * update passes sequence checks against the last sequence number. A failed check triggers a
 * restore of the book and drops the update.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData;

internal sealed class BybitSpotOrderBook : OrderBook {

    public BybitSpotOrderBook(Symbol symbol) : base(symbol) {

    }

    public override OrderBookUpdate GetCurrentSnapshot() => new BybitOrderBookUpdate() {
        LastUpdateId = LastSequenceNumber,
        Asks = Asks,
        Bids = Bids,
        IsSnapshot = true
    };

    /// <summary>
    /// Checks run in this order: no snapshot yet or a stale update means a silent drop. The first
    /// increment after a snapshot is validated by a different rule than later ones.
    /// </summary>
    protected override async Task<bool> DiffValidateAsync(OrderBookUpdate updateData) {
        if (!SnapshotSet || updateData.ShouldBeDropped(LastSequenceNumber))
            return false;

        if (!FirstIncrementSet && !updateData.IsFirstProcessedIncrementUpdateValid(LastSequenceNumber)) {
            await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidFirstIncrement).ConfigureAwait(false);
            return false;
        }

        if (FirstIncrementSet && !updateData.IsIncrementUpdateValid(LastSequenceNumber)) {
            await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidIncrement).ConfigureAwait(false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Always returns true, so the base rate limit never holds back processing.
    /// </summary>
    protected override bool RateLimiterProcess() => true;
}
