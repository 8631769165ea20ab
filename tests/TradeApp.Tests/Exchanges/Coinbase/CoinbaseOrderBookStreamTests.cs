using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;
using TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;

namespace TradeApp.Tests.Exchanges.Coinbase;

public class CoinbaseOrderBookStreamTests
{
    /// <summary>
    /// This wraps one event of the given type in an l2_data envelope. The stream chains updates on
    /// sequence_num.
    /// </summary>
    private static CoinbaseSocketMessage<CoinbaseOrderBookEvent[]> Message(long sequence, string type, string updates) =>
        ExchangeTestKit.Read<CoinbaseSocketMessage<CoinbaseOrderBookEvent[]>>(
            $$"""{"channel":"l2_data","client_id":"","timestamp":"2023-02-09T20:32:50.714964855Z","sequence_num":{{sequence}},"events":[{"type":"{{type}}","product_id":"BTC-USD","updates":[{{updates}}]}]}""");

    /// <summary>
    /// Both callbacks log to calls, so tests can count book invalidations and snapshot requests.
    /// </summary>
    private static CoinbaseOrderBookStream Stream(List<string> calls) =>
        new(new Symbol("BTC-USD", ExchangeType.Coinbase, SymbolType.Spot) { TickSize = 0.01m, StepSize = 0.00000001m },
            () => calls.Add("invalidate"), () => calls.Add("snapshot"));

    [Fact]
    public void SnapshotThenUpdate_GiveBookUpdatesChainedBySequence()
    {
        var stream = Stream([]);

        // The bid is 21921.73 / 0.01 = 2192173 and 0.06317902 / 0.00000001 = 6317902. The ask 0.5
        // gives 50000000.
        var snapshot = stream.CreateUpdate(Message(1, "snapshot",
            """{"side":"bid","event_time":"1970-01-01T00:00:00Z","price_level":"21921.73","new_quantity":"0.06317902"},{"side":"ask","event_time":"1970-01-01T00:00:00Z","price_level":"21921.74","new_quantity":"0.5"}"""));
        var update = stream.CreateUpdate(Message(2, "update",
            """{"side":"bid","event_time":"2023-02-09T20:32:50.714964855Z","price_level":"21921.73","new_quantity":"0"}"""));

        Assert.True(snapshot.IsSnapshot);
        Assert.Equal([new OrderBookEntry(2192173, 6317902)], snapshot.Bids);
        Assert.Equal([new OrderBookEntry(2192174, 50000000)], snapshot.Asks);
        Assert.False(update.IsSnapshot);
        // An update takes the previous message's sequence as PreviousUpdateID, so it chains onto
        // the snapshot at 1. A zero new_quantity stays as a zero-size level.
        Assert.Equal(1, update.PreviousUpdateID);
        Assert.True(update.IsIncrementUpdateValid(1));
        Assert.Equal([new OrderBookEntry(2192173, 0)], update.Bids);
    }

    [Fact]
    public void SequenceGap_InvalidatesOnce_AsksOneSnapshot_AndStalesTheUpdatesOfTheOldBook()
    {
        var calls = new List<string>();
        var stream = Stream(calls);
        var beforeGap = stream.CreateUpdate(Message(1, "snapshot", ""));

        // Messages after a gap (2 → 4, 4 → 6) are still accepted. Only a repeated number is
        // refused.
        Assert.True(stream.TryAcceptMessage(1) && stream.TryAcceptMessage(2));
        Assert.True(stream.TryAcceptMessage(4));
        Assert.True(stream.TryAcceptMessage(6));
        Assert.False(stream.TryAcceptMessage(6));
        stream.RequestSnapshotIfNeeded();
        stream.RequestSnapshotIfNeeded();

        // Two gaps and two requests still give one invalidate and one snapshot request.
        Assert.Equal(["invalidate", "snapshot"], calls);
        // An update built before the gap is dropped even at applied id 0.
        Assert.True(beforeGap.ShouldBeDropped(0));
        // Until a snapshot arrives, updates come back null instead of being built on the stale
        // book.
        Assert.Null(stream.CreateUpdate(Message(7, "update", "")));
        Assert.True(stream.CreateUpdate(Message(8, "snapshot", "")).Synchronization!.IsValid);
    }

    [Fact]
    public void UnknownEventType_IsRejected()
    {
        // An event type other than snapshot or update throws rather than being skipped.
        Assert.Throws<InvalidOperationException>(() => Stream([]).CreateUpdate(Message(1, "delta", "")));
    }
}
