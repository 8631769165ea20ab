using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

namespace TradeApp.Tests.Exchanges;

public class KrakenTests
{
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SpotOhlcReply_GivesKlinesInMilliseconds_WithVolumeNotVwap()
    {
        // /0/public/OHLC: rows of time (s), open, high, low, close, vwap, volume, count; "last" is skipped.
        var reply = Read<KrakenSpotRestResponse<KrakenSpotKlines>>(
            """{"error":[],"result":{"XXBTZUSD":[[1688671200,"30306.1","30310.0","30300.5","30305.7","30306.1","3.39243896",23]],"last":1688672160}}""");

        var kline = Assert.Single(reply.Result.Klines);
        // The OHLC time is in seconds and is multiplied by 1000: 1688671200 becomes 1688671200000.
        Assert.Equal(1688671200000L, kline.OpenTime);
        Assert.Equal(30306.1m, kline.OpenPrice);
        Assert.Equal(30310.0m, kline.HighPrice);
        Assert.Equal(30300.5m, kline.LowPrice);
        Assert.Equal(30305.7m, kline.ClosePrice);
        // The vwap column equals the open price here (30306.1), so volume read from the wrong
        // column would fail this assert.
        Assert.Equal(3.39243896m, kline.BaseVolume);
    }

    [Fact]
    public void SpotErrorReply_KeepsTheErrorText()
    {
        var reply = Read<KrakenSpotRestResponse<KrakenSpotKlines>>("""{"error":["EGeneral:Too many requests"],"result":{}}""");

        Assert.Equal("EGeneral:Too many requests", Assert.Single(reply.Error));
        // "result":{} with no pair gives an empty list, not null.
        Assert.Empty(reply.Result.Klines);
    }

    [Fact]
    public void FuturesBookFeed_SnapshotAndUpdateCarryTheSequence()
    {
        var snapshot = Read<KrakenFuturesOrderBookSnapshotMessage>(
            """{"feed":"book_snapshot","product_id":"PF_XBTUSD","timestamp":1612269825817,"seq":326072249,"tickSize":null,"bids":[{"price":34892.5,"qty":6385}],"asks":[{"price":34911.5,"qty":20598}]}""");
        var update = Read<KrakenFuturesOrderBookUpdateMessage>(
            """{"feed":"book","product_id":"PF_XBTUSD","side":"sell","seq":326072250,"price":34981,"qty":0,"timestamp":1612269953629}""");

        Assert.Equal("PF_XBTUSD", snapshot.Symbol);
        Assert.Equal(326072249L, snapshot.Sequence);
        Assert.Equal(34892.5m, Assert.Single(snapshot.Bids).Price);
        Assert.Equal(20598m, Assert.Single(snapshot.Asks).Quantity);
        // Each update is exactly one past the snapshot's seq.
        Assert.Equal(snapshot.Sequence + 1, update.Sequence);
        Assert.Equal(TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums.KrakenOrderSide.sell, update.Side);
        // A qty of 0 reads as 0, not as absent.
        Assert.Equal(0m, update.Quantity);
    }

    [Fact]
    public void FuturesHeartbeatSubscription_NamesTheExchangesHeartbeatFeed()
    {
        // The method is private static and reached by name, so a rename fails only at run time.
        var create = typeof(TradeApp.TradingSystem.Exchanges.Kraken.MarketData.KrakenFuturesMarketDataProvider)
            .GetMethod("CreateFuturesHeartbeatRequest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        // With no products, product_ids is written as null, not left out.
        Assert.Equal("""{"event":"subscribe","feed":"heartbeat","product_ids":null}""", ((KrakenFuturesSocketRequest)create.Invoke(null, null)!).RequestStr);
    }

    [Fact]
    public void FuturesSubscribeRequest_HasTheFeedShape()
    {
        var request = new KrakenFuturesSocketRequest("subscribe", "book", ["PF_XBTUSD"]);

        // The request text is compared whole, so the field order and the absence of spaces both
        // matter.
        Assert.Equal("""{"event":"subscribe","feed":"book","product_ids":["PF_XBTUSD"]}""", request.RequestStr);
    }

    [Fact]
    public void SpotTickerChannel_ReadsLastPriceVolumeAndChange()
    {
        var message = Read<KrakenSpotSocketMessage<KrakenSpotTickerMessage[]>>(
            """{"channel":"ticker","type":"snapshot","data":[{"symbol":"ALGO/USD","bid":0.10025,"bid_qty":740.0,"ask":0.10036,"ask_qty":1361.4,"last":0.10035,"volume":997038.98,"vwap":0.10148,"low":0.09979,"high":0.10285,"change":-0.00017,"change_pct":-0.17}]}""");

        var ticker = Assert.Single(message.Data!);
        Assert.Equal("ALGO/USD", ticker.Symbol);
        Assert.Equal(0.10035m, ticker.LastPrice);
        Assert.Equal(997038.98m, ticker.Volume);
        // PriceChangePercentage comes from change_pct (-0.17), not from change (-0.00017).
        Assert.Equal(-0.17m, ticker.PriceChangePercentage);
    }

    [Fact]
    public void MalformedReply_Throws()
    {
        // Truncated JSON throws rather than giving a partly filled object.
        Assert.ThrowsAny<Exception>(() => Read<KrakenFuturesOrderBookUpdateMessage>("""{"feed":"book","seq":"""));
    }
}
