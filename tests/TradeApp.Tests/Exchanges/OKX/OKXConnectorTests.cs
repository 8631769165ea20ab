/*
 * Checks OKX's REST signing and error mapping, the reuse of a shared HTTP handler, and the
 * order-book and mapper rules, all offline. REST tests send through a CannedReplyHandler and read
 * the signed headers and body back from the request it kept. Unlike MEXC, OKX gives its error code
 * as text and signs in base64 over a timestamp, the method, the path and the body. Book tests feed
 * hand-built updates, and mapper tests turn OKX replies into the program's positions and ticks, in
 * steps of the symbol's tick and step size.
 */
using System.Net;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.OKX;
using TradeApp.TradingSystem.Exchanges.OKX.MarketData;

namespace TradeApp.Tests.Exchanges.OKX;

public class OKXConnectorTests
{
    private const string Secret = "okx-secret";

    private static OKXRestService Service(CannedReplyHandler handler)
    {
        ExchangeTestKit.EnsureExchanges();
        var credential = new ExchangeCredential("okx-key", Secret) { PassPhrase = "okx-pass" };
        // The passphrase travels in the credential and becomes a header, while the secret is
        // handed to the signer on its own.
        return new OKXRestService(new HttpClient(handler), "http://127.0.0.1:9", credential, new OKXSignatureService(Secret), false);
    }

    [AvaloniaFact]
    public async Task SignedPost_SignsIsoTimestampMethodPathAndBody_InBase64()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"code":"0","msg":"","data":[]}""");
        // Sent as given, because the signature covers these exact bytes and the test compares the
        // body sent with it.
        const string body = """{"instId":"BTC-USDT","tdMode":"cash","side":"buy","ordType":"limit","px":"2.15","sz":"2"}""";

        await Service(handler).SendSignedAsync<string>("/api/v5/trade/order", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None, content: body);

        var request = handler.Request!;
        var timestamp = ExchangeTestKit.Header(request, "OK-ACCESS-TIMESTAMP");
        // An ISO-8601 UTC time with milliseconds, which is also the first part of the signed text.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", timestamp);
        Assert.Equal("okx-key", ExchangeTestKit.Header(request, "OK-ACCESS-KEY"));
        Assert.Equal("okx-pass", ExchangeTestKit.Header(request, "OK-ACCESS-PASSPHRASE"));
        Assert.Equal(body, handler.RequestBody);
        // The signed text joins timestamp, method, path and body with no separator, so a
        // re-serialised body would no longer match.
        Assert.Equal(ExchangeTestKit.HmacBase64(Secret, timestamp + "POST/api/v5/trade/order" + body), ExchangeTestKit.Header(request, "OK-ACCESS-SIGN"));
    }

    [AvaloniaFact]
    public async Task ErrorReply_CarriesTheCodeGivenAsText_AndMapsToItsNotification()
    {
        // A 401 whose JSON code comes as the string "50113".
        var handler = new CannedReplyHandler(HttpStatusCode.Unauthorized, """{"code":"50113","msg":"Invalid Sign","data":[]}""");

        var error = await Assert.ThrowsAsync<DefaultRestException>(() => Service(handler).SendSignedAsync<OKXRestResponse<object[]>>(
            "/api/v5/account/balance", HttpMethod.Get, new SyncDateTime(), 5000, CancellationToken.None));

        // The HTTP status and the API code are kept apart: 401 from the reply, 50113 parsed from
        // the text.
        Assert.Equal(401, error.StatusCode);
        Assert.Equal(50113, error.ApiException!.Code);
        Assert.Equal(AppNotification.ExchangeInvalidSignature, new OKXExceptionConverter().Convert(SymbolType.Spot, error.ApiException).AppNotification);
        // A known message wins over the code table.
        Assert.Equal(AppNotification.ExchangeHedgeModeEnabled, new OKXExceptionConverter().Convert(SymbolType.Future, new DefaultApiException("Parameter posSide error", 50113)).AppNotification);
    }

    /// <summary>Answers every request with an OKX success, and like the runtime's handlers refuses to once disposed.</summary>
    private sealed class TimeReplyHandler : HttpMessageHandler
    {
        /// <summary>
        /// Set by Dispose; after that, SendAsync throws ObjectDisposedException, so a REST service
        /// that disposed the shared handler would fail the next request.
        /// </summary>
        private bool _disposed;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"code":"0","msg":"","data":[]}""") });
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A market data provider on a preset handler (which the spot and futures providers share) releases
    /// its REST service on a new connect and builds the next one on the same handler.
    /// </summary>
    [AvaloniaFact]
    public async Task PresetHandler_OutlivesAReleasedRestService_ForTheNextConnect()
    {
        ExchangeTestKit.EnsureExchanges();
        using var handler = new TimeReplyHandler();
        var provider = new OKXMarketDataByTypeProvider(MarketDataProviderType.OKX, SymbolType.Future, TradingCore.ExchangeStorage[ExchangeType.OKX], handler);
        // CreateRestService is private and is reached by reflection, as a connect would call it.
        var createRestService = typeof(OKXMarketDataByTypeProvider).GetMethod("CreateRestService", BindingFlags.NonPublic | BindingFlags.Instance)!;

        ((OKXRestService)createRestService.Invoke(provider, null)!).Dispose();
        using var next = (OKXRestService)createRestService.Invoke(provider, null)!;

        // Succeeds only if the handler outlived the first service; the reply's code "0" reads as
        // ErrorCode 0.
        Assert.Equal(0, (await next.SendPublicAsync<OKXRestResponse>("/api/v5/public/time", HttpMethod.Get, CancellationToken.None)).ErrorCode);
    }

    [Fact]
    public void RestSnapshotWhileTheBookRuns_BecomesTheIncrementThatTurnsTheBookIntoIt()
    {
        var symbol = new Symbol("BTC-USDT-SWAP", ExchangeType.OKX, SymbolType.Future) { TickSize = 1m, StepSize = 1m };
        using var book = new TradeApp.TradingSystem.Exchanges.OKX.MarketData.OKXOrderBook(symbol);
        // The running book holds bids 100x1, 99x2 and 98x3 after update 10.
        book.ForceUpdate(new OKXOrderBookUpdate { IsSnapshot = true, LastUpdateId = 10, Bids = [new(100, 1), new(99, 2), new(98, 3)] });

        // A REST snapshot of 3 bid levels compared with the book: 100x1 is unchanged and left out,
        // 99 moves to 5, 97 is new, and 98 is gone, so it is sent with quantity 0.
        var increment = book.ConvertSideToIncrement([new(100, 1), new(99, 5), new(97, 1)], 3, isBids: true);

        // Changed and new levels come first in snapshot order, then removed levels.
        Assert.Equal([new OrderBookEntry(99, 5), new OrderBookEntry(97, 1), new OrderBookEntry(98, 0)], increment);
    }

    [Theory]
    [InlineData(7L, 7L, false, true)]
    [InlineData(6L, 7L, false, false)]
    [InlineData(6L, 7L, true, true)]
    public void Increments_ChainOnThePreviousSequenceId_ExtraUpdatesAlwaysFit(long previous, long applied, bool extra, bool valid)
    {
        // LastUpdateId only keeps the update well formed; the check reads PreviousUpdateID and
        // IsExtraUpdate.
        var update = new OKXOrderBookUpdate { PreviousUpdateID = previous, LastUpdateId = previous + 3, IsExtraUpdate = extra };

        // An update fits when its previous id equals the applied id: 7 after 7 fits, 6 after 7
        // does not, unless it is an extra update.
        Assert.Equal(valid, update.IsIncrementUpdateValid(applied));
        // Dropping is the exact opposite of fitting in all three cases.
        Assert.Equal(!valid, update.ShouldBeDropped(applied));
    }

    [Fact]
    public void Position_ShortFuturesContractsAreCountedInCoinsAndNegative()
    {
        var symbol = new Symbol("BTC-USDT-SWAP", ExchangeType.OKX, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.0001m, ContractValue = 0.01m };

        // 3 short contracts at 0.01 BTC each are 0.03 BTC, 300 steps of 0.0001, negative for a
        // short; 43000.5 at tick 0.1 is 430005.
        var position = new OKXPosition { Symbol = "BTC-USDT-SWAP", PositionSide = OKXPositionSide.@short, Quantity = 3m, AveragePrice = 43000.5m }.ToPosition(symbol)!;

        Assert.Equal(-300L, position.Quantity);
        Assert.Equal(430005L, position.EntryPrice);
        // A net-side position with no quantity yields no position.
        Assert.Null(new OKXPosition { Symbol = "BTC-USDT-SWAP", PositionSide = OKXPositionSide.net }.ToPosition(symbol));
    }

    [Fact]
    public void PublicTrade_TakesItsTakersSide_AsTheUserTradesDo()
    {
        var symbol = new Symbol("BTC-USDT", ExchangeType.OKX, SymbolType.Spot) { TickSize = 0.1m, StepSize = 0.00000001m };
        // The trade's side is "buy", the side given in the public trade.
        var trade = ExchangeTestKit.Read<OKXTrade>("""{"instId":"BTC-USDT","tradeId":"130639474","px":"42219.9","sz":"0.12060306","side":"buy","ts":"1630048897897"}""");

        // ToTick gives a nullable struct, so Value is read after the null-forgiving operator.
        Assert.Equal(OrderSide.Buy, trade.ToTick(symbol)!.Value.OrderSide);
    }
}
