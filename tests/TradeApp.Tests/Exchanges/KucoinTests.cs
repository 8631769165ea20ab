using System.Text;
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
        Assert.Equal(1700000000L, kline.Time);
        Assert.Equal(100m, kline.OpenPrice);
        Assert.Equal(101.5m, kline.ClosePrice);
        Assert.Equal(102m, kline.HighPrice);
        Assert.Equal(99.5m, kline.LowPrice);
        Assert.Equal(12.5m, kline.Volume);
    }
}
