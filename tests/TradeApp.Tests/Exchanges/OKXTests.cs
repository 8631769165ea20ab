using System.Text;
using System.Text.Json;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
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

        using var json = JsonDocument.Parse(request.RequestStr);
        var args = json.RootElement.GetProperty("args");

        Assert.Equal("subscribe", json.RootElement.GetProperty("op").GetString());
        Assert.Equal("account", args[0].GetProperty("channel").GetString());
        // OKX takes extraParams as a string that holds JSON, not as a nested object.
        Assert.Equal("""{ "updateInterval": 0 }""", args[0].GetProperty("extraParams").GetString());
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
        Assert.Null(subscribed.Code);
        Assert.Equal("error", error.Event);
        Assert.Equal(60012, error.Code);
        Assert.Equal("Invalid request", error.Message);
    }
}
