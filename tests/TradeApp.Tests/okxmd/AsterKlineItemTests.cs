using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

namespace TradeApp.Tests.okxmd;

public class AsterKlineItemTests
{
    [Fact]
    public void KlineRow_FillsTheNamedMembersFromTheirArraySlots()
    {
        // /fapi/v1/klines row: open time, open, high, low, close, volume, close time, quote volume,
        // trades, taker buy volume, taker buy quote volume, ignore; prices and volumes as text.
        var json = """[[1499040000000,"0.016","0.8","0.015","0.0157","148976.1",1499644799999,"2434.19",308,"1756.8","28.46","0"]]""";

        var items = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterKlineItem[]>(Encoding.UTF8.GetBytes(json));

        var item = Assert.Single(items);
        Assert.Equal(new AsterKlineItem(1499040000000, 0.016m, 0.8m, 0.015m, 0.0157m, 1499644799999, 308, 148976.1m), item);
    }
}
