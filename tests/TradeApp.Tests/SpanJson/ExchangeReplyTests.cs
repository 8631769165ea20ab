using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

namespace TradeApp.Tests.SpanJsonReplies;

/// <summary>
/// Exchange replies and requests through the connectors' own model classes and the serializer calls
/// the connectors make.
/// </summary>
public class ExchangeReplyTests
{
    [Fact]
    public void OkxLeverageInfoReplyIsReadIntoTheConnectorsModel()
    {
        // GET /api/v5/account/leverage-info, as OKX sends it; OKXRestService reads it with
        // JsonSerializer.Generic.Utf8.Deserialize<T>.
        ReadOnlySpan<byte> reply = Encoding.UTF8.GetBytes("""
            {"code":"0","msg":"","data":[
              {"instId":"BTC-USDT-SWAP","lever":"20","mgnMode":"cross","posSide":"net"},
              {"instId":"ETH-USDT-SWAP","lever":"","mgnMode":"isolated","posSide":"long","extra":{"a":[1,{"b":"]}"}]}}
            ]}
            """);

        // The span is passed by ref, so the ref overload is used.
        var response = JsonSerializer.Generic.Utf8.Deserialize<OKXRestResponse<OKXLeverageResponse[]>>(ref reply);

        // The code arrives as the string "0" and is read as an int.
        Assert.Equal(0, response.ErrorCode);
        Assert.Equal(string.Empty, response.ErrorMessage);
        Assert.Equal(2, response.Data.Length);
        Assert.Equal("BTC-USDT-SWAP", response.Data[0].Symbol);
        Assert.Equal(20, response.Data[0].Leverage);
        Assert.Equal(OKXMarginMode.cross, response.Data[0].MarginMode);
        // An empty "lever" string reads as null, not 0.
        Assert.Null(response.Data[1].Leverage);
        Assert.Equal(OKXMarginMode.isolated, response.Data[1].MarginMode);
    }

    [Fact]
    public void OkxErrorReplyKeepsTheCodeAndMessage()
    {
        var reply = Encoding.UTF8.GetBytes("""{"code":"50011","msg":"Request too \"frequent\"\u002e","data":[]}""");

        var response = JsonSerializer.Generic.Utf8.Deserialize<OKXRestResponse<OKXLeverageResponse[]>>(reply);

        Assert.Equal(50011, response.ErrorCode);
        Assert.Equal("Request too \"frequent\".", response.ErrorMessage);
        // An empty data array reads as an empty array, not null.
        Assert.Empty(response.Data);
    }

    [Fact]
    public void CoinbaseSubscriptionLeavesOutWhatIsNull()
    {
        var request = new CoinbaseSocketRequest("subscribe", null!, "heartbeats");

        // A null Symbols field leaves product_ids out entirely.
        Assert.Equal("""{"type":"subscribe","channel":"heartbeats"}""", request.RequestStr);

        // RequestStr picks up Symbols set after construction. product_ids goes between type and
        // channel.
        request.Symbols = ["BTC-USD", "ETH-USD"];
        Assert.Equal("""{"type":"subscribe","product_ids":["BTC-USD","ETH-USD"],"channel":"heartbeats"}""", request.RequestStr);
    }

    [Fact]
    public void KucoinOrderBookSnapshotLevelsGoThroughTheirTypesFormatter()
    {
        // GET /api/v1/level2/snapshot: each level is a [price, size] array that KucoinFullOrderBookEntry
        // reads through the formatter its [JsonCustomSerializer] names; a null level stays null.
        var reply = Encoding.UTF8.GetBytes("""
            {"code":"200000","data":{"symbol":"XBTUSDTM","sequence":1697895963339,
             "asks":[[34250.5,1200],[34251,3]],"bids":[[34249.9, 15 ],null],"ts":1697895963339000000}}
            """);

        var response = JsonSerializer.Generic.Utf8.Deserialize<KucoinRestResponse<KucoinFuturesOrderBookResponse>>(reply);

        Assert.Equal(200000, response.Code);
        // The sequence is beyond the int range, so it has to be read as 64-bit.
        Assert.Equal(1697895963339, response.Data!.Sequence);
        Assert.Equal([new KucoinFullOrderBookEntry(34250.5m, 1200m), new KucoinFullOrderBookEntry(34251m, 3m)], response.Data.Asks);
        // The padding in [34249.9, 15 ] must not break the formatter.
        Assert.Equal(new KucoinFullOrderBookEntry(34249.9m, 15m), response.Data.Bids[0]);
        Assert.Null(response.Data.Bids[1]);
    }
}
