/*
 * Declares a symbol's live order book: ask and bid lists, best prices, counts and status flags,
 * fed by IOrderBookUpdate objects. Update is asynchronous while ForceUpdate is synchronous.
 * StartProcess, StopProcess and RestartProcess control processing, and GetCurrentSnapshot returns
 * the book as an update object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Interfaces.Data;
using ValueTask = System.Threading.Tasks.ValueTask;

namespace TradeApp.TradingSystem.Interfaces
{
    interface IOrderBook : IDisposable
    {
        ISymbol Symbol { get; }

        long LastSequenceNumber { get; }

        DateTime UpdateTime { get; }

        int AskCount { get; }

        int BidCount { get; }

        List<IOrderBookEntry> Asks { get; }

        List<IOrderBookEntry> Bids { get; }

        long BestBid { get; }

        long BestAsk { get; }

        bool HasUpdates { get; }

        bool IsProcessing { get; }

        bool IsReady { get; }

        bool IsRateLimiterBan { get; }

        ValueTask Update(IOrderBookUpdate updateData);

        void ForceUpdate(IOrderBookUpdate updateData);

        IOrderBookUpdate GetCurrentSnapshot();

        void StartProcess();

        void StopProcess(bool needClear = true);

        void RestartProcess();

        /// <summary>
        /// The update is passed by ref, so an implementation may replace the caller's instance.
        /// </summary>
        void PrepareUpdateForDOM(ref IOrderBookUpdate orderBookUpdate);

        /// <summary>
        /// Both balance sums return a long whether or not inUsd is set.
        /// </summary>
        long GetAsksBalances(bool inUsd);
        long GetBidsBalances(bool inUsd);
    }
}
