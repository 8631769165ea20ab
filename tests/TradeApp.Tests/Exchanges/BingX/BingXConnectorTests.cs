/*
 * Checks the BingX futures connector's pure pieces, with no socket: a depth push read from JSON
 * and mapped to an order book update in tick and step units, a malformed level failing the read,
 * the update-id rule that decides whether an increment is applied or dropped, and the mapping of
 * two-hour candles to the exchange's interval.
 */
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;

namespace TradeApp.Tests.Exchanges.BingX;

public class BingXConnectorTests
{
    [Fact]
    public void FuturesDepthPush_GivesTheSymbolScaledLevelsAndItsUpdateId()
    {
        var push = ExchangeTestKit.Read<BingXSocketMessage<BingXFuturesOrderBookMessage>>(
            """{"code":0,"dataType":"BTC-USDT@incrDepth","data":{"action":"all","bids":[["65000.1","0.5"],["64999.9","1.25"]],"asks":[["65000.2","0.001"]],"lastUpdateId":4711,"time":1700000000000}}""");
        var symbol = new Symbol("BTC-USDT", ExchangeType.BingX, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.001m };

        var update = push.Data!.ToOrderBookUpdate(symbol);

        Assert.Equal("BTC-USDT@incrDepth", push.DataType);
        Assert.Equal(BingXOrderBookUpdateType.all, push.Data.Action);
        Assert.Equal(4711L, update.LastUpdateId);
        // Prices and sizes become counts of the symbol's tick and step: 65000.1 / 0.1 gives
        // 650001, and 1.25 / 0.001 gives 1250.
        Assert.Equal([new OrderBookEntry(650001, 500), new OrderBookEntry(649999, 1250)], update.Bids);
        Assert.Equal([new OrderBookEntry(650002, 1)], update.Asks);
    }

    [Fact]
    public void MalformedDepthLevel_IsRejected()
    {
        // The bid level holds a price but no quantity, so the read itself throws.
        Assert.ThrowsAny<Exception>(() => ExchangeTestKit.Read<BingXFuturesOrderBookMessage>("""{"action":"update","bids":[[65000.1]],"asks":[],"lastUpdateId":1}"""));
    }

    /// <summary>
    /// In these rows an id equal to the applied one passes only as the first increment after a
    /// snapshot. Later increments must exceed the applied id, and a smaller id is dropped.
    /// </summary>
    [Theory]
    [InlineData(0L, 5L, true, true, false)]
    [InlineData(100L, 100L, true, false, false)]
    [InlineData(100L, 99L, false, false, true)]
    public void Increments_MustAdvanceTheId_OlderOnesAreDropped(long applied, long last, bool firstValid, bool valid, bool dropped)
    {
        var update = new BingXFuturesOrderBookUpdate { LastUpdateId = last };

        Assert.Equal(firstValid, update.IsFirstProcessedIncrementUpdateValid(applied));
        Assert.Equal(valid, update.IsIncrementUpdateValid(applied));
        Assert.Equal(dropped, update.ShouldBeDropped(applied));
    }

    [Fact]
    public void TwoHourCandles_AreAskedForWithTheExchangesTwoHourInterval()
    {
        Assert.Equal("2h", KlineIntervalType.TwoHours.ConvertToKlineIntervalType().GetDescription());
    }
}
