using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

namespace TradeApp.Tests.Exchanges;

public class KucoinTests
{
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SpotKlineRows_ReadInTheExchangeFieldOrder()
    {
        // /api/v1/market/candles rows: time, open, close, high, low, volume, turnover, all as text.
        var klines = Read<KucoinSpotKlineData[]>("""[["1700000000","100","101.5","102","99.5","12.5","1262.5"]]""");

        var kline = Assert.Single(klines);
        // Spot candle time stays in seconds and is not multiplied up.
        Assert.Equal(1700000000L, kline.Time);
        Assert.Equal(100m, kline.OpenPrice);
        // Close is the third column, ahead of high and low.
        Assert.Equal(101.5m, kline.ClosePrice);
        Assert.Equal(102m, kline.HighPrice);
        Assert.Equal(99.5m, kline.LowPrice);
        Assert.Equal(12.5m, kline.Volume);
    }

    [Fact]
    public void FuturesKlineRowThatCannotBeRead_IsSkipped_AndTheNextRowStillReads()
    {
        // /api/v1/kline/query rows: time, open, high, low, close, volume, turnover; the first row's volume is fractional.
        var klines = Read<KucoinFuturesKlineData[]>("""[[1700000000000,100,102,99.5,101.5,12.5,1262.5],[1700000060000,101.5,103,101,102,7,714]]""");

        Assert.Equal(2, klines.Length);
        // The fractional volume 12.5 cannot be read into the whole-number Volume, so that row is
        // null, and the array still holds both rows.
        Assert.Null(klines[0]);
        Assert.Equal(1700000060000L, klines[1].Time);
        Assert.Equal(101.5m, klines[1].OpenPrice);
        Assert.Equal(102m, klines[1].ClosePrice);
        // The second row's volume, 7, is whole, so it reads.
        Assert.Equal(7L, klines[1].Volume);
    }
}
