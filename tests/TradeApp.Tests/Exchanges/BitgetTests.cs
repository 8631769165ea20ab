using System.Text;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;

namespace TradeApp.Tests.Exchanges;

public class BitgetTests
{
    [Fact]
    public void SocketPush_BaseEnvelopeReadsActionAndInstrumentBeforeThePayloadType()
    {
        // The non-generic envelope has no payload type. Action and arg must still read while the
        // trade array is present.
        var push = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage>(Encoding.UTF8.GetBytes(
            """{"action":"snapshot","arg":{"instType":"SPOT","channel":"trade","instId":"BTCUSDT"},"data":[{"ts":"1695716760565","price":"27000.5","size":"0.001","side":"buy","tradeId":"1"}],"ts":1695716761589}"""));

        Assert.Equal("snapshot", push.Action);
        Assert.Equal("BTCUSDT", push.Args!.InstrumentId);
        Assert.Equal("trade", push.Args.Channel);
    }

    [Fact]
    public void SocketErrorEvent_ReadsCodeMessageAndArg()
    {
        // Here code is a JSON number, and arg names the subscription that failed. The message is
        // checked only by its prefix.
        var reply = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketEvent>(Encoding.UTF8.GetBytes(
            """{"event":"error","arg":{"instType":"SPOT","channel":"candle1D","instId":"BTC-USDT"},"code":30001,"msg":"instType:SPOT,channel:candle1D,instId:BTC-USDT doesn't exist","op":"subscribe"}"""));

        Assert.Equal("error", reply.Event);
        Assert.Equal(30001, reply.Code);
        Assert.Equal("BTC-USDT", reply.Args!.InstrumentId);
        Assert.StartsWith("instType:SPOT", reply.Message);
    }

    [Fact]
    public void SpotAccountPush_BecomesAssetsWithFrozenCountedInTheTotal()
    {
        var push = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetSpotAccountMessage[]>>(Encoding.UTF8.GetBytes(
            """{"action":"snapshot","arg":{"instType":"SPOT","channel":"account","coin":"default"},"data":[{"coin":"USDT","available":"100.5","frozen":"20","locked":"0","limitAvailable":"0","uTime":"1695717225146"}],"ts":1695717225146}"""));

        // Total balance is available plus frozen: 100.5 + 20 = 120.5. AvailableBalance stays
        // 100.5.
        var asset = push.Data![0].ToAsset();

        Assert.Equal("USDT", asset.Name);
        Assert.Equal(AssetType.Spot, asset.Type);
        Assert.Equal(120.5m, asset.TotalBalance);
        Assert.Equal(100.5m, asset.AvailableBalance);
    }
}
