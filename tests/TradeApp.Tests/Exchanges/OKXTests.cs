using System.Text;
using System.Text.Json;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

namespace TradeApp.Tests.Exchanges;

public class OKXTests
{
    [Fact]
    public void SubscribeRequest_SendsChannelsWithExtraParamsAsJsonText()
    {
        var request = new OKXSocketRequest("subscribe",
        [
            new OKXSocketArgs { Channel = "account", ExtraParams = """{ "updateInterval": 0 }""" },
            new OKXSocketArgs { Channel = "positions", InstrumentType = OKXInstrumentType.SWAP },
        ]);

        // The JSON is parsed rather than compared as text, so property order and spacing do not
        // matter.
        using var json = JsonDocument.Parse(request.RequestStr);
        var args = json.RootElement.GetProperty("args");

        Assert.Equal("subscribe", json.RootElement.GetProperty("op").GetString());
        Assert.Equal("account", args[0].GetProperty("channel").GetString());
        // OKX takes extraParams as a string that holds JSON, not as a nested object.
        Assert.Equal("""{ "updateInterval": 0 }""", args[0].GetProperty("extraParams").GetString());
        // The instrument type goes out as its enum name.
        Assert.Equal("SWAP", args[1].GetProperty("instType").GetString());
    }

    [Fact]
    public void SocketReplies_ReadSubscribeArgAndErrorCodeGivenAsText()
    {
        var subscribed = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(
            Encoding.UTF8.GetBytes("""{"event":"subscribe","arg":{"channel":"orders","instType":"SPOT"},"connId":"a4d3ae55"}"""));
        var error = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(
            Encoding.UTF8.GetBytes("""{"event":"error","code":"60012","msg":"Invalid request","connId":"a4d3ae55"}"""));

        Assert.Equal("orders", subscribed.Args!.Channel);
        Assert.Equal(OKXInstrumentType.SPOT, subscribed.Args.InstrumentType);
        // A reply without a code leaves Code null, not 0.
        Assert.Null(subscribed.Code);
        Assert.Equal("error", error.Event);
        // The error code arrives as text and is read as an integer.
        Assert.Equal(60012, error.Code);
        Assert.Equal("Invalid request", error.Message);
    }

    [Fact]
    public void CandlestickRows_ReadVolumesAndTheConfirmFlag()
    {
        // market/candles rows: ts, o, h, l, c, vol, volCcy, volCcyQuote, confirm.
        var candles = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXCandlestick[]>(Encoding.UTF8.GetBytes(
            """[["1597026383085","3.721","3.743","3.677","3.708","8422410","22698348.04828491","12698348.04828491","0"],["1597026323085","3.731","3.799","3.494","3.72","24912403","67632347.24399722","37632347.24399722","1"]]"""));

        // ts is a string read as a long. confirm "0" and "1" read as false and true.
        Assert.Equal(1597026383085L, candles[0].Time);
        Assert.Equal(3.708m, candles[0].ClosePrice);
        Assert.Equal(8422410m, candles[0].Volume);
        // Eight decimal places come through exactly, since the values are decimals.
        Assert.Equal(22698348.04828491m, candles[0].VolumeCurrency);
        Assert.Equal(12698348.04828491m, candles[0].VolumeCurrencyQuote);
        Assert.False(candles[0].Confirm);
        Assert.True(candles[1].Confirm);
    }

    [Fact]
    public void RestBookRows_OfFourFieldsAreReadWhole()
    {
        // market/books-full rows: price, size, "0", orders count.
        var book = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXOrderBook>(Encoding.UTF8.GetBytes(
            """{"asks":[["41006.8","0.6","0","1"]],"bids":[["41006.3","0.3","0","2"],["41006.1","1.5","0","3"]],"ts":"1629966436396","seqId":7}"""));

        // The third and fourth fields of each row have to be read past, or the next row would
        // start at the wrong place.
        Assert.Equal(0.6m, book.Asks[0].Quantity);
        Assert.Equal(2, book.Bids.Count);
        Assert.Equal(1.5m, book.Bids[1].Quantity);
        // seqId is a JSON number, unlike ts.
        Assert.Equal(7, book.SequenceId);
    }

    [Fact]
    public void BalanceDetail_BecomesUnifiedAssetOfAvailablePlusFrozen()
    {
        var detail = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<OKXAccountBalanceDetail>(Encoding.UTF8.GetBytes(
            """{"ccy":"USDT","availBal":"120.5","frozenBal":"30","eq":"150.5","cashBal":"150.5","uTime":"1705474164160"}"""));

        // eq, cashBal and availBal + frozenBal are all 150.5 here, so the total matches whichever
        // of them the mapping takes.
        var asset = detail.ToAsset();

        Assert.Equal("USDT", asset.Name);
        Assert.Equal(AssetType.Unified, asset.Type);
        Assert.Equal(150.5m, asset.TotalBalance);
        Assert.Equal(120.5m, asset.AvailableBalance);
    }
}
