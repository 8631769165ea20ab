using System.Text;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

namespace TradeApp.Tests.Exchanges;

public class HyperliquidTests
{
    /// <summary>
    /// The bytes are read as UTF-8, as they would come off the socket.
    /// </summary>
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void L2BookMessage_GivesBidAndAskLevelsScaledToTheSymbolDecimals()
    {
        // levels[0] are bids, levels[1] asks; prices and sizes are text.
        var message = Read<HyperliquidSocketMessage<HyperliquidOrderBookMessage>>(
            """{"channel":"l2Book","data":{"coin":"BTC","time":1700000000000,"levels":[[{"px":"64000.5","sz":"0.125","n":3}],[{"px":"64001","sz":"2","n":1}]]}}""");

        Assert.Equal("l2Book", message.Channel);
        Assert.Equal("BTC", message.Data.Symbol);
        var bid = Assert.Single(message.Data.Levels![0]);
        var ask = Assert.Single(message.Data.Levels[1]);
        // "64000.5" at 1 decimal is 640005, "0.125" at 3 is 125, and "64001" at 1 is 640010.
        Assert.Equal(640005L, bid.Price.ToScaled(1));
        Assert.Equal(125L, bid.Quantity.ToScaled(3));
        Assert.Equal(640010L, ask.Price.ToScaled(1));
    }

    [Fact]
    public void SpotMetaReply_NamesBaseAndQuoteByTokenIndex()
    {
        var info = Read<HyperliquidSpotSymbolsInfo>(
            """{"universe":[{"tokens":[1,0],"name":"@1","index":1,"isCanonical":false}],"tokens":[{"name":"USDC","szDecimals":8,"weiDecimals":8,"index":0},{"name":"UPUMP","szDecimals":0,"weiDecimals":6,"index":1,"fullName":"Unit Pump Fun"}]}""");

        var pair = Assert.Single(info.Symbols);
        Assert.Equal("@1", pair.Name);
        // "tokens":[1,0] lists the base token first and the quote token second.
        Assert.Equal(1, pair.BaseAssetIndex);
        Assert.Equal(0, pair.QuoteAssetIndex);
        // Assets are looked up by token index; here each token's list position equals its "index".
        Assert.Equal("Unit Pump Fun", info.Assets[pair.BaseAssetIndex].FullName);
        // szDecimals is read as QuantityDecimals.
        Assert.Equal(8, info.Assets[pair.QuoteAssetIndex].QuantityDecimals);
    }

    [Fact]
    public void ExchangeErrorReply_IsNotOk_AndKeepsTheReason()
    {
        // /exchange answers a refused action with status "err" and the reason as text.
        var reply = Read<HyperliquidRestResponse<object>>("""{"status":"err","response":"Order must have minimum value of $10."}""");

        Assert.NotEqual("ok", reply.Status);
        // The reason comes from the "response" field, which holds text here instead of an object.
        Assert.Equal("Order must have minimum value of $10.", reply.Message?.ToString());
    }
}
