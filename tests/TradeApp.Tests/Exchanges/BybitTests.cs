using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

namespace TradeApp.Tests.Exchanges;

public class BybitTests
{
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void KlineRows_ReadInTheExchangeFieldOrder()
    {
        // /v5/market/kline list rows: start, open, high, low, close, volume, turnover, all as text.
        var klines = Read<BybitKline[]>("""[["1670608800000","17071","17073","17027","17055.5","268611","15.74462667"],["1670605200000","17000","17080","16990","17071","1000","0.5"]]""");

        Assert.Equal(2, klines.Length);
        // Rows keep the order given, not time order; the second row is the older one. Index 5
        // becomes Volume and index 6, turnover, becomes QuoteVolume.
        Assert.Equal(1670608800000L, klines[0].OpenTime);
        Assert.Equal(17071m, klines[0].OpenPrice);
        Assert.Equal(17027m, klines[0].LowPrice);
        Assert.Equal(17055.5m, klines[0].ClosePrice);
        Assert.Equal(268611m, klines[0].Volume);
        Assert.Equal(15.74462667m, klines[0].QuoteVolume);
        Assert.Equal(17071m, klines[1].ClosePrice);
    }

    [Fact]
    public void KlineRowWithAnExtraField_IsRejected()
    {
        // A row must have exactly seven fields. An eighth makes the read throw instead of being
        // ignored.
        Assert.ThrowsAny<Exception>(() => Read<BybitKline[]>("""[["1670608800000","17071","17073","17027","17055.5","268611","15.7","9"]]"""));
    }
}
