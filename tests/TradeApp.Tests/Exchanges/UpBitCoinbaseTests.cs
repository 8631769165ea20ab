using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot;

namespace TradeApp.Tests.Exchanges;

public class UpBitCoinbaseTests
{
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void UpBitTradeMessage_ShortFormat_GivesPriceSizeAndTakerSide()
    {
        // The SIMPLE format: cd code, tp price, tv volume, ab ASK (taker sell) or BID, tms ms.
        var trade = Read<UpBitSpotTradeMessage>(
            """{"ty":"trade","cd":"KRW-BTC","tp":95000000.0,"tv":0.0123,"ab":"ASK","tms":1700000000123,"st":"REALTIME"}""");

        Assert.Equal("KRW-BTC", trade.Symbol);
        // The price is a JSON number with a fraction and still reads into a decimal.
        Assert.Equal(95000000m, trade.Price);
        Assert.Equal(0.0123m, trade.Quantity);
        Assert.Equal(UpBitOrderSide.ASK, trade.Side);
        Assert.Equal(UpBitMessageType.REALTIME, trade.StreamType);
    }

    [Fact]
    public void CoinbaseCandlesReply_ReadsTextNumbers()
    {
        // Every number is sent as a string, including start, which is in seconds and kept as
        // given.
        var klines = Read<CoinbaseKlines>(
            """{"candles":[{"start":"1700000000","low":"36000.1","high":"36500","open":"36100.5","close":"36400","volume":"12.5"}]}""");

        var kline = Assert.Single(klines.Klines);
        Assert.Equal(1700000000L, kline.OpenTime);
        Assert.Equal(36100.5m, kline.Open);
        Assert.Equal(36500m, kline.High);
        Assert.Equal(36000.1m, kline.Low);
        Assert.Equal(36400m, kline.Close);
    }
}
