/*
 * Coinbase order book whose snapshot reports LastSequenceNumber as its update id. Invalidate
 * restarts, stops and clears the book in that order. Diff validation fails every update until a
 * snapshot has been set.
 */
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData
{
    /// <summary>
    /// Coinbase order book.
    /// </summary>
    internal sealed class CoinbaseOrderBook : OrderBook
    {
        public CoinbaseOrderBook(Symbol symbol) : base(symbol)
        {
        }

        public override OrderBookUpdate GetCurrentSnapshot() => new CoinbaseOrderBookUpdate
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };

        internal void Invalidate()
        {
            RestartProcess(true);
            StopProcess(true);
            Clear(true);
        }

        /// <summary>
        /// Returns false for every diff until SnapshotSet is true, so updates received before a
        /// snapshot are never applied.
        /// </summary>
        protected override Task<bool> DiffValidateAsync(OrderBookUpdate updateData) =>
            SnapshotSet ? base.DiffValidateAsync(updateData) : Task.FromResult(false);
    }
}
