using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

namespace TradeApp.Tests.Exchanges;

public class GateIoTests
{
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SpotKlineRows_ReadInTheExchangeFieldOrder()
    {
        // /api/v4/spot/candlesticks rows: time, quote volume, close, high, low, open, base amount, window closed.
        var klines = Read<GateIoSpotKline[]>("""[["1700000000","12345.6","101.5","102","99.5","100","121.9","true"],["1700000060","10","100","100","100","100","0.1","false"]]""");

        Assert.Equal(2, klines.Length);
        // Columns are taken by position, so close comes third and open sixth. The quoted last
        // column is read as a bool into Final.
        Assert.Equal(1700000000L, klines[0].OpenTime);
        Assert.Equal(100m, klines[0].OpenPrice);
        Assert.Equal(102m, klines[0].HighPrice);
        Assert.Equal(99.5m, klines[0].LowPrice);
        Assert.Equal(101.5m, klines[0].ClosePrice);
        Assert.Equal(121.9m, klines[0].BaseVolume);
        Assert.Equal(12345.6m, klines[0].QuoteVolume);
        Assert.True(klines[0].Final);
        Assert.False(klines[1].Final);
    }

    [Fact]
    public void SpotKlineRowWithAnExtraField_IsRejected()
    {
        // A row must have exactly eight fields. A ninth makes the read throw.
        Assert.ThrowsAny<Exception>(() => Read<GateIoSpotKline[]>("""[["1700000000","1","1","1","1","1","1","true","9"]]"""));
    }
}
