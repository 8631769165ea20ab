/*
 * Builds a synthetic one-symbol order book record that plays out a fixed timeline. It starts with
 * a snapshot of the given book, then a snapshot whose bids are shifted up to cross the asks. Sixty
 * single-level updates follow, one every half second through a thirty-second auction, with an
 * indicative price after every fourth update. The record ends by restoring the original book and
 * clearing the auction price.
 */
using Braroro.Enums;

using TradeApp.Models.TradingSystem;

#nullable enable

namespace TradeApp.TradingSystem.Recording;

/// <summary>
/// 擬似的な板上での連続約定から板寄せ約定までの流れを再現する値の計算。
/// </summary>
internal static class AuctionSimulation
{
    /// <summary>
    /// 板寄せで寄せる連続約定価格帯の本数。
    /// </summary>
    internal const int CrossedLevels = 5;

    /// <summary>
    /// 連続約定時に買気配が売気配と交差していない時間。
    /// </summary>
    internal static readonly TimeSpan NotCrossedDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 板寄せ時間。
    /// </summary>
    internal static readonly TimeSpan AuctionDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 板寄せ中に板情報の更新が発生する間隔。
    /// </summary>
    internal static readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// 連続約定に切り替わって板寄せ気配値が消える時刻までの時間。
    /// </summary>
    internal static readonly TimeSpan AfterAuctionDuration = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 単一銘柄の板情報から、連続約定から板寄せ約定までの記録を作る。
    /// </summary>
    internal static OrderBookRecord? Create(
        ExchangeType exchange,
        SymbolType symbolType,
        string symbolName,
        long tick,
        OrderBookEntry[] bids,
        OrderBookEntry[] asks)
    {
        // Every synthetic price is a whole number of ticks from the best prices, so a non-positive
        // tick or an empty side gives no record.
        if (tick <= 0 || bids.Length == 0 || asks.Length == 0) {
            return null;
        }

        // The best bid is the highest price, and on equal prices the first one seen wins; its
        // quantity is floored at 1 so the synthetic quantities stay positive.
        long bestBid = long.MinValue;
        long bestAsk = long.MaxValue;
        long bestBidQuantity = 1;
        foreach (var bid in bids) {
            if (bid.Price > bestBid) {
                bestBid = bid.Price;
                bestBidQuantity = Math.Max(1, bid.Quantity);
            }
        }
        foreach (var ask in asks) {
            bestAsk = Math.Min(bestAsk, ask.Price);
        }

        // This shift lifts the best bid to CrossedLevels - 1 ticks above the best ask; for
        // example, bid 100, ask 101 and tick 1 give an offset of 5 and a best bid of 105.
        long offset = bestAsk - bestBid + (long)(CrossedLevels - 1) * tick;
        var crossedBids = new OrderBookEntry[bids.Length];
        for (int i = 0; i < bids.Length; i++) {
            crossedBids[i] = new OrderBookEntry(bids[i].Price + offset, bids[i].Quantity);
        }

        int auctionUpdateCount = (int)(AuctionDuration.Ticks / UpdateInterval.Ticks);
        var firstAuctionElapsed = NotCrossedDuration;
        var entries = new List<OrderBookRecordEntry>(auctionUpdateCount + 6) {
            OrderBookRecordEntry.ForOrderBook(TimeSpan.Zero, 1, true, bids, asks),
            OrderBookRecordEntry.ForAuctionPrice(TimeSpan.Zero, bestAsk),
            OrderBookRecordEntry.ForOrderBook(firstAuctionElapsed, 2, true, crossedBids, asks),
            OrderBookRecordEntry.ForAuctionPrice(firstAuctionElapsed, GetAuctionPrice(bestAsk, tick, 0)),
        };
        // Updates land at 5.5 s to 35 s with ids 3 to 62, each one level at best ask plus 0 to 4
        // ticks; odd i goes on the ask side and even i on the bid side.
        for (int i = 1; i <= auctionUpdateCount; i++) {
            var elapsed = firstAuctionElapsed + TimeSpan.FromTicks(UpdateInterval.Ticks * i);
            var auctionBid = new OrderBookEntry[] {
                new OrderBookEntry(bestAsk + (i % 5) * tick, bestBidQuantity * (1 + i % 4)),
            };
            entries.Add(i % 2 == 0
                ? OrderBookRecordEntry.ForOrderBook(elapsed, i + 2, false, auctionBid, Array.Empty<OrderBookEntry>())
                : OrderBookRecordEntry.ForOrderBook(elapsed, i + 2, false, Array.Empty<OrderBookEntry>(), auctionBid));
            // A price is posted at i = 4, 8, ..., 60, which is 15 in all.
            if (i % 4 == 0) {
                entries.Add(OrderBookRecordEntry.ForAuctionPrice(elapsed, GetAuctionPrice(bestAsk, tick, i / 4)));
            }
        }

        // At 5 + 30 + 0.5 = 35.5 s, snapshot id 63 restores the original book, and the auction
        // price is cleared then and again 3 s later.
        var continuousElapsed = firstAuctionElapsed + AuctionDuration + UpdateInterval;
        entries.Add(OrderBookRecordEntry.ForOrderBook(continuousElapsed, auctionUpdateCount + 3, true, bids, asks));
        entries.Add(OrderBookRecordEntry.ForAuctionPrice(continuousElapsed, null));
        entries.Add(OrderBookRecordEntry.ForAuctionPrice(continuousElapsed + AfterAuctionDuration, null));

        return new OrderBookRecord(
            exchange,
            symbolType,
            symbolName,
            DateTime.UtcNow,
            entries);
    }

    /// <summary>
    /// The result is 1 + step % 3 ticks above the best ask, cycling +1, +2, +3.
    /// </summary>
    private static long GetAuctionPrice(long bestAsk, long tick, int step)
    {
        return bestAsk + (2 + step % 3 - 1) * tick;
    }
}
