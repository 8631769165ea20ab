/*
 * Checks MEXC's REST signing, error parsing, order pushes and book-version rules offline, with no
 * exchange behind them. Each REST test builds a service on a CannedReplyHandler that answers with
 * a fixed status and body and keeps the request it was sent, so the query, headers and signature
 * are read back from that request. Push and book tests build the message objects by hand and check
 * what the connector code makes of them; the spot push is converted through a private method
 * reached by reflection.
 */
using System.Net;
using System.Web;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Mexc.Protobuf;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.TradingSystem.Exchanges.Mexc;
using TradeApp.TradingSystem.Exchanges.Mexc.Trading;

namespace TradeApp.Tests.Exchanges.Mexc;

public class MexcConnectorTests
{
    private const string Secret = "mexc-secret";

    /// <summary>
    /// The base URL points at port 9 on the loopback host, but requests go to the handler the
    /// HttpClient wraps. The same Secret feeds the signer here and the expected HMAC in the signing
    /// test.
    /// </summary>
    private static MexcRestService Service(CannedReplyHandler handler)
    {
        ExchangeTestKit.EnsureExchanges();
        return new MexcRestService(new HttpClient(handler), "http://127.0.0.1:9", "mexc-key", new MexcSignatureService(Secret), false);
    }

    [AvaloniaFact]
    public async Task SignedGet_AddsWindowAndTimestamp_AndSignsTheQueryInLowercaseHex()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, "[]");

        await Service(handler).SendSignedAsync<string>("/api/v3/openOrders", HttpMethod.Get, new SyncDateTime(), 5000, CancellationToken.None,
            new Dictionary<string, object>(StringComparer.Ordinal) { { "symbol", "BTCUSDT" } });

        var request = handler.Request!;
        var query = HttpUtility.ParseQueryString(request.RequestUri!.Query);
        // The text the signature must cover: the caller's parameters first, then recvWindow from
        // the 5000 passed above, then the timestamp. The timestamp is taken from the request
        // because the service stamps it at send time.
        var signed = $"symbol=BTCUSDT&recvWindow=5000&timestamp={query["timestamp"]}";
        // The whole query must be exactly the signed text with the signature appended last, so any
        // added, reordered or re-encoded parameter fails here.
        Assert.Equal("?" + signed + "&signature=" + query["signature"], request.RequestUri.Query);
        Assert.Equal(ExchangeTestKit.HmacHex(Secret, signed), query["signature"]);
        Assert.Equal("mexc-key", ExchangeTestKit.Header(request, "X-MEXC-APIKEY"));
    }

    [AvaloniaFact]
    public async Task ErrorReply_CarriesTheExchangeCode_MappedForSpotOnly()
    {
        // A 400 reply whose body carries MEXC's code as a JSON number, which must reach
        // ApiException.Code as 10101.
        var handler = new CannedReplyHandler(HttpStatusCode.BadRequest, """{"code":10101,"msg":"Insufficient balance"}""");

        var error = await Assert.ThrowsAsync<DefaultRestException>(() => Service(handler).SendSignedAsync<object>(
            "/api/v3/order", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None, new Dictionary<string, object>(StringComparer.Ordinal)));

        Assert.Equal(10101, error.ApiException!.Code);
        // The same code maps to a balance notification for spot but to the unspecified error for
        // futures, so the converter's table depends on the symbol type.
        Assert.Equal(AppNotification.ExchangeBalanceNotSufficient, new MexcExceptionConverter().Convert(SymbolType.Spot, error.ApiException).AppNotification);
        Assert.Equal(AppNotification.ExchangeUnspecifiedError, new MexcExceptionConverter().Convert(SymbolType.Future, error.ApiException).AppNotification);
    }

    [AvaloniaFact]
    public void SpotOrderPush_WithoutAClientId_IsKeyedByItsExchangeId()
    {
        // Stores the symbol the push below names, under MEXC spot, before the push is converted.
        ExchangeTestKit.AddSymbol(ExchangeType.Mexc, "MXPUSHUSDT", SymbolType.Spot, 0.01m, 0.001m);
        var settings = new MexcUserConnectionSettings(Guid.NewGuid(), "mexc", 0, default, false, true, new ExchangeCredential("mexc-key", Secret));
        var spot = new MexcUserConnection(settings).GetUserConnections().Single(c => c.SymbolType == SymbolType.Spot);
        // An order placed on the exchange's site: its push carries no client id (field 2 absent).
        var push = new PushDataV3ApiWrapper
        {
            Symbol = "MXPUSHUSDT", PrivateOrders = new PrivateOrdersV3Api { Id = "C02__4242", Price = "1.5", Quantity = "2", RemainQuantity = "2", OrderType = 1, TradeType = 1, Status = 1 },
        };

        // GetSpotOrder is non-public, so a rename or a signature change breaks this test only at
        // run time.
        var order = (Order)typeof(MexcSpotUserConnection).GetMethod("GetSpotOrder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(spot, [push])!;

        Assert.Equal("C02__4242", order.ClientID);
    }

    /// <summary>
    /// A first increment after a snapshot must span the snapshot's version: 95..105 holds 100 and
    /// is taken, 101..105 starts past it and is refused.
    /// </summary>
    [Theory]
    [InlineData(95L, 105L, 100L, true)]
    [InlineData(101L, 105L, 100L, false)]
    public void SpotFirstIncrement_MustCoverTheSnapshotVersion(long from, long to, long snapshot, bool valid)
    {
        Assert.Equal(valid, new MexcSpotOrderBookUpdate { FromVersion = from, ToVersion = to }.IsFirstProcessedIncrementUpdateValid(snapshot));
    }

    [Fact]
    public void LaterIncrements_MustStartRightAfterTheAppliedVersion()
    {
        // Spot chains on FromVersion: after version 100 an update must start at 101, and one
        // starting at 102 leaves a gap. Futures do the same on FirstUpdateID, and an update ending
        // at 100, already applied, is dropped.
        Assert.True(new MexcSpotOrderBookUpdate { FromVersion = 101, ToVersion = 103 }.IsIncrementUpdateValid(100));
        Assert.False(new MexcSpotOrderBookUpdate { FromVersion = 102, ToVersion = 103 }.IsIncrementUpdateValid(100));
        Assert.True(new MexcFuturesOrderBookUpdate { FirstUpdateID = 101, LastUpdateId = 101 }.IsIncrementUpdateValid(100));
        Assert.False(new MexcFuturesOrderBookUpdate { FirstUpdateID = 102, LastUpdateId = 102 }.IsIncrementUpdateValid(100));
        Assert.True(new MexcFuturesOrderBookUpdate { FirstUpdateID = 99, LastUpdateId = 100 }.ShouldBeDropped(100));
    }
}
