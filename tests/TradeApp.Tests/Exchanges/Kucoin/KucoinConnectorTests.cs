/*
 * Checks KuCoin connector pieces: the REST service's signing and error parsing over canned HTTP
 * handlers, the risk-tier and account-initialization paths of the futures user connection, the
 * spot and futures order-book sequence rules, the futures position mapper with its ADL level, and
 * the two-hour candle interval. The futures tests build a user connection without connecting it.
 * They put a REST service over a canned handler into its non-public RestService property by
 * reflection, so all requests go to that handler. PathReplyHandler picks its answer by request
 * path, so one test can make some endpoints fail while the others succeed.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Kucoin;
using TradeApp.TradingSystem.Exchanges.Kucoin.Trading;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;

using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
namespace TradeApp.Tests.Exchanges.Kucoin;

public class KucoinConnectorTests
{
    /// <summary>
    /// The secret keys both the signature service and the expected values built with
    /// ExchangeTestKit.HmacBase64.
    /// </summary>
    private const string Secret = "kucoin-secret";

    /// <summary>
    /// The arguments are the key, the passphrase, the base URL and then the market. The base URL is
    /// never reached because the handler answers every request.
    /// </summary>
    private static KucoinRestService Service(CannedReplyHandler handler)
    {
        ExchangeTestKit.EnsureExchanges();
        return new KucoinRestService(new HttpClient(handler), "kucoin-key", "kucoin-pass", "http://127.0.0.1:9", SymbolType.Spot, new KucoinSignatureService(Secret), false);
    }

    [AvaloniaFact]
    public async Task SignedPost_SignsTimestampMethodPathAndBody_AndSendsThePassphraseSigned()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"code":"200000","data":{}}""");
        const string body = """{"clientOid":"1","side":"buy","symbol":"BTC-USDT","type":"limit","price":"100","size":"1"}""";

        // The body is passed as content and must be signed exactly as it is sent.
        await Service(handler).SendSignedAsync<string>("/api/v1/orders", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None, content: body);

        var request = handler.Request!;
        var timestamp = ExchangeTestKit.Header(request, "KC-API-TIMESTAMP");
        Assert.Equal("kucoin-key", ExchangeTestKit.Header(request, "KC-API-KEY"));
        // The key version header is "3", and the passphrase is sent signed with the secret rather
        // than as plain text.
        Assert.Equal("3", ExchangeTestKit.Header(request, "KC-API-KEY-VERSION"));
        Assert.Equal(ExchangeTestKit.HmacBase64(Secret, "kucoin-pass"), ExchangeTestKit.Header(request, "KC-API-PASSPHRASE"));
        // Timestamp, method, path and body are joined with no separators before signing.
        Assert.Equal(ExchangeTestKit.HmacBase64(Secret, timestamp + "POST/api/v1/orders" + body), ExchangeTestKit.Header(request, "KC-API-SIGN"));
    }

    [AvaloniaFact]
    public async Task ErrorReply_CarriesTheCodeGivenAsText_AndMapsToItsNotification()
    {
        // The error code arrives as the text "200004" in a 400 reply.
        var handler = new CannedReplyHandler(HttpStatusCode.BadRequest, """{"code":"200004","msg":"Balance insufficient!"}""");

        var error = await Assert.ThrowsAsync<DefaultRestException>(() => Service(handler).SendSignedAsync<KucoinRestResponse<object>>(
            "/api/v1/orders", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None, content: "{}"));

        // The code is parsed to the number 200004, and the notification follows that code rather
        // than the message's wording about balance.
        Assert.Equal(200004, error.ApiException!.Code);
        Assert.Equal(AppNotification.ExchangeMarginNotSufficient, new KucoinExceptionConverter().Convert(SymbolType.Spot, error.ApiException).AppNotification);
    }

    [AvaloniaFact]
    public async Task FuturesRiskTiers_AreRequestedForTheSymbol_AndSetItsMaximumLeverage()
    {
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Kucoin, "RISKUSDTM", SymbolType.Future, 0.1m, 1m);
        // The reply lists two tiers for the symbol: leverage 75 up to an open value of 100000, and
        // 50 up to 500000.
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"code":"200000","data":[{"symbol":"RISKUSDTM","maxOpenValue":100000,"leverage":75},{"symbol":"RISKUSDTM","maxOpenValue":500000,"leverage":50}]}""");
        // Cross margin is set on the settings; with it, the tiers are requested from the
        // cross-margin limit path checked below.
        var settings = new KucoinUserConnectionSettings(Guid.NewGuid(), "risk", 0, default, false, true, new ExchangeCredential("kucoin-key", Secret, "kucoin-pass")) { MarginMode = MarginMode.Cross };
        var connection = TradingCore.ExchangeStorage[ExchangeType.Kucoin].AddUserConnection(settings);
        // The futures account connection with the REST service its connect builds, over the canned replies.
        var futures = new KucoinFuturesUserConnection(connection);
        // The service is set by reflection because ConnectAsync, which would build it, is not
        // called here.
        typeof(KucoinBaseUserConnection).GetProperty("RestService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(futures, new KucoinRestService(new HttpClient(handler), "kucoin-key", "kucoin-pass", "http://127.0.0.1:9", SymbolType.Future, new KucoinSignatureService(Secret), false));

        var loaded = await futures.LoadRiskTiersAsync(symbol, new CancellationTokenSource());

        Assert.Equal("/api/v2/batchGetCrossOrderLimit", handler.Request?.RequestUri?.AbsolutePath);
        Assert.True(loaded);
        // The maximum leverage becomes 75, the larger of the two tiers' values.
        Assert.Equal(75m, connection.Account.GetLeverageBounds(symbol).MaxLeverage);
    }

    [AvaloniaFact]
    public async Task FuturesInit_WhenTheOrderListsFail_ReportsFailure()
    {
        ExchangeTestKit.EnsureExchanges();
        var settings = new KucoinUserConnectionSettings(Guid.NewGuid(), "init", 0, default, false, true, new ExchangeCredential("kucoin-key", Secret, "kucoin-pass"));
        // The futures connection wraps a connection added to the shared KuCoin exchange, which is
        // never connected.
        var futures = new KucoinFuturesUserConnection(TradingCore.ExchangeStorage[ExchangeType.Kucoin].AddUserConnection(settings));
        // The account and positions load; both order lists answer with an error code.
        typeof(KucoinBaseUserConnection).GetProperty("RestService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(futures, new KucoinRestService(new HttpClient(new PathReplyHandler(path => path is "/api/v1/orders" or "/api/v1/stopOrders"
                ? """{"code":"400001","msg":"Too many requests"}""" : """{"code":"200000","data":[]}""")),
                "kucoin-key", "kucoin-pass", "http://127.0.0.1:9", SymbolType.Future, new KucoinSignatureService(Secret), false));

        // The failing order lists make initialization report false, even though the account and
        // positions load.
        Assert.False(await futures.InitializeAccountAsync());
    }

    /// <summary>
    /// Always answers 200 with a body chosen from the request's absolute path, and keeps no record
    /// of the request.
    /// </summary>
    private sealed class PathReplyHandler(Func<string, string> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply(request.RequestUri!.AbsolutePath)) });
    }

    [Fact]
    public void SpotIncrementOverlappingTheBook_KeepsOnlyTheChangesAfterIt()
    {
        // Each change carries its own sequence: asks at 5, 7 and 9, and the bid at 6, within an
        // update that runs from 5 to 9.
        var update = new KucoinSpotOrderBookUpdate
        {
            FirstUpdateID = 5, LastUpdateId = 9,
            Asks = [new(101, 1), new(102, 2), new(103, 3)], AskSequences = [5, 7, 9],
            Bids = [new(99, 1)], BidSequences = [6],
        };

        // A book applied through 7 needs 8 next, and 8 lies within 5–9.
        Assert.True(update.IsFirstProcessedIncrementUpdateValid(7));
        // Removing the changes at or below 7 leaves only the ask at 103, sequence 9. The asks at
        // 101 (5) and 102 (7) and the bid (6) are removed, and the first ID moves to 8.
        var rest = (KucoinSpotOrderBookUpdate)update.WithoutAppliedChanges(7);

        Assert.Equal(8, rest.FirstUpdateID);
        Assert.Equal([new OrderBookEntry(103, 3)], rest.Asks);
        Assert.Empty(rest.Bids);
        // With the book at 4, before the update's first ID, no change has been applied yet, so the
        // same instance comes back.
        Assert.Same(update, update.WithoutAppliedChanges(4));
    }

    /// <summary>
    /// Measured against 100: 101 is the next sequence, so it is valid; 102 skips one, so it is
    /// invalid but not dropped; 100 is already applied, so it is dropped.
    /// </summary>
    [Theory]
    [InlineData(101L, true, false)]
    [InlineData(102L, false, false)]
    [InlineData(100L, false, true)]
    public void FuturesIncrements_MustBeExactlyTheNextSequence(long sequence, bool valid, bool dropped)
    {
        var update = new KucoinFuturesOrderBookUpdate { LastUpdateId = sequence };

        Assert.Equal(valid, update.IsIncrementUpdateValid(100));
        Assert.Equal(dropped, update.ShouldBeDropped(100));
    }

    [Fact]
    public void FuturesPosition_ContractsAreCountedInCoins_AdlShareBecomesALevelUpToFive()
    {
        var symbol = new Symbol("XBTUSDTM", ExchangeType.Kucoin, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.001m, ContractValue = 0.001m };

        // ContractQuantity -5 at contract value 0.001 is -0.005 coins, which is -5 steps at step
        // 0.001.
        var position = new KucoinFuturesPosition { Symbol = "XBTUSDTM", EntryPrice = 43000.5m, ContractQuantity = -5, AdlPercentage = 0.41 }.ToPoisition(symbol)!;

        Assert.Equal(-5L, position.Quantity);
        // An ADL share of 0.41 gives level 3.
        Assert.Equal((byte)3, position.AdlRiskLevel);
        // A share of 1.7 gives 5, the highest level, and a value that is not a number gives null.
        Assert.Equal((byte)5, KucoinOrderMapper.ToAdlRiskLevel(1.7));
        Assert.Null(KucoinOrderMapper.ToAdlRiskLevel("n/a"));
    }

    [Fact]
    public void TwoHourCandles_AreAskedForAsTwoHours_OnBothMarkets()
    {
        // Futures request the interval as 120, two hours in minutes, while spot requests it by the
        // text "2hour".
        Assert.Equal(120, (int)KucoinEnumConverters.ConvertToKlineIntervalType(KlineIntervalType.TwoHours));
        Assert.Equal("2hour", KucoinEnumConverters.GetSpotKlineDescription(KlineIntervalType.TwoHours));
    }
}
