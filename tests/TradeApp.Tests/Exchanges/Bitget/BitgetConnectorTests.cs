using System.Net;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Bitget;

using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
namespace TradeApp.Tests.Exchanges.Bitget;

public class BitgetConnectorTests
{
    private const string Secret = "bitget-secret";

    private static BitgetRestService Service(CannedReplyHandler handler)
    {
        ExchangeTestKit.EnsureExchanges();
        // Key, passphrase and secret are fixed values, so the test can recompute the signature and
        // compare the headers.
        return new BitgetRestService(new HttpClient(handler), "http://127.0.0.1:9", "bitget-key", "bitget-pass", new BitgetSignatureService(Secret), false);
    }

    [AvaloniaFact]
    public async Task SignedGet_SignsTimestampMethodAndPathWithQuery_InBase64()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"code":"00000","msg":"success","data":[]}""");

        await Service(handler).SendSignedAsync<string>("/api/v2/mix/position/all-position", HttpMethod.Get, new SyncDateTime(), 5000, CancellationToken.None,
            new Dictionary<string, object> { { "productType", "USDT-FUTURES" }, { "marginCoin", "USDT" } });

        var request = handler.Request!;
        var timestamp = ExchangeTestKit.Header(request, "ACCESS-TIMESTAMP");
        Assert.Equal("bitget-key", ExchangeTestKit.Header(request, "ACCESS-KEY"));
        Assert.Equal("bitget-pass", ExchangeTestKit.Header(request, "ACCESS-PASSPHRASE"));
        // The signed text is the timestamp header, the upper-case method, then the path and its
        // query in dictionary order, all joined with no separators. It is signed with HMAC and the
        // secret, then Base64-encoded.
        Assert.Equal(ExchangeTestKit.HmacBase64(Secret, timestamp + "GET/api/v2/mix/position/all-position?productType=USDT-FUTURES&marginCoin=USDT"),
            ExchangeTestKit.Header(request, "ACCESS-SIGN"));
    }

    /// <summary>
    /// A 400 with a JSON body carries the exchange code. A 400 with no body gets the NO_CONTENT
    /// label. A 502 with an HTML page has no ApiException, which -1 marks here.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"43001","msg":"The order does not exist","requestTime":1700000000000,"data":null}""", 43001)]
    [InlineData(HttpStatusCode.BadRequest, "", null)]
    [InlineData(HttpStatusCode.BadGateway, "<html>bad gateway</html>", -1)]
    public async Task ErrorReplies_ClientErrorsCarryTheExchangeCode_ServerErrorsOnlyTheText(HttpStatusCode status, string body, int? code)
    {
        var error = await Assert.ThrowsAsync<DefaultRestException>(() => Service(new CannedReplyHandler(status, body)).SendSignedAsync<BitgetRestResponse<object>>(
            "/api/v2/spot/trade/cancel-order", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None, content: """{"symbol":"BTCUSDT","orderId":"1"}"""));

        if (code == -1)
            Assert.Null(error.ApiException);
        else if (code is null)
            Assert.Equal("NO_CONTENT", error.ApiException!.Label);
        else
        {
            Assert.Equal(code, error.ApiException!.Code);
            // Code 43001 converts to the no-such-order notification.
            Assert.Equal(AppNotification.ExchangeNotSuchOrder, new BitgetExceptionConverter().Convert(SymbolType.Spot, error.ApiException).AppNotification);
        }
    }

    /// <summary>
    /// The chain holds when PreviousUpdateID equals the applied id, as with 10 → 12 on 10. A
    /// mismatched previous id is invalid but not dropped. A last id that does not pass the applied
    /// one (10 on 10) is dropped. All three pass as a first increment.
    /// </summary>
    [Theory]
    [InlineData(10L, 12L, 10L, true, false)]
    [InlineData(9L, 12L, 10L, false, false)]
    [InlineData(8L, 10L, 10L, false, true)]
    public void Increments_ChainOnTheLastAppliedId_StaleOnesAreDropped(long previous, long last, long applied, bool valid, bool dropped)
    {
        var update = new BitgetOrderBookUpdate { PreviousUpdateID = previous, LastUpdateId = last };

        Assert.True(update.IsFirstProcessedIncrementUpdateValid(applied));
        Assert.Equal(valid, update.IsIncrementUpdateValid(applied));
        Assert.Equal(dropped, update.ShouldBeDropped(applied));
    }

    [Fact]
    public void ShortPosition_HasANegativeQuantity()
    {
        var symbol = new Symbol("BTCUSDT", ExchangeType.Bitget, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.0001m };
        var reply = ExchangeTestKit.Read<BitgetPosition>("""{"symbol":"BTCUSDT","openPriceAvg":"43000.5","unrealizedPL":"-1.2","total":"0.25","holdSide":"short","leverage":"10"}""");

        // Size is counted in steps and signed by holdSide: 0.25 / 0.0001 = 2500, and short makes
        // it -2500. Price is 43000.5 / 0.1 = 430005.
        var position = reply.ToPosition(symbol)!;

        Assert.Equal(-2500L, position.Quantity);
        Assert.Equal(430005L, position.EntryPrice);
    }

    [AvaloniaFact]
    public void ListingSocketsFirstTrade_TheTradingCopyReplacesThePreTradingSymbol()
    {
        Tests.TradingSystem.TestModeSetup.StartUserServices();
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Bitget, "LISTUSDT", SymbolType.Spot, 0.01m, 0.01m);
        symbol.Status = TradeStatus.PreTrading;
        // As the listing sockets' handlers take a first trade: a copy, mapped and trading, added in Modify mode.
        var copy = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
        symbol.Map(copy);
        copy.Status = TradeStatus.Trading;

        TradingCore.ExchangeStorage[ExchangeType.Bitget].SymbolStorage.AddRange([copy], SymbolType.Spot, SymbolsStorageInsertMode.Modify);

        // The check reads the instance made before the insert. Modify mode has to leave that
        // instance showing Trading, not only the copy.
        Assert.Equal(TradeStatus.Trading, symbol.Status);
    }
}
