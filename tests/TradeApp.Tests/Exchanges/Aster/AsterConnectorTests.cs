/*
 * Tests drive the Aster futures and spot user connections against a CannedReplyHandler, which
 * answers every HTTP request with one fixed status and body and exposes a request it saw as
 * Request. ConnectFuturesAsync registers a test futures symbol, enables futures on the shared
 * exchange storage, builds the connection over the handler and connects it; the spot test repeats
 * these steps inline. Each test then makes one trading call and checks the captured request's
 * method, path, query or headers, or an event the connection raised.
 */
using System.Net;
using System.Security.Cryptography;
using System.Web;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Aster;
using TradeApp.TradingSystem.Exchanges.Aster.Trading;

namespace TradeApp.Tests.Exchanges.Aster;

public class AsterConnectorTests
{
    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex secret, shared by every test here; the
    /// signing test recomputes the HMAC from this same value.
    /// </summary>
    private static readonly string Secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>An Aster connection of the given type, its futures part connected over the handler.</summary>
    private static async Task<(AsterFuturesUserConnection Futures, Symbol Symbol)> ConnectFuturesAsync(UserConnectionType type, CannedReplyHandler handler)
    {
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Aster, "ASTTSTUSDT", SymbolType.Future, 0.1m, 0.001m);
        TradingCore.ExchangeStorage[ExchangeType.Aster].IsConnectFutures = true; // as the exchange's stored settings load it by default
        var settings = new AsterUserConnectionSettings(Guid.NewGuid(), "aster", 0, Colors.White, false, false,
            new ExchangeCredential("0x00000000000000000000000000000000000000a1", Secret, string.Empty, "0x00000000000000000000000000000000000000b2"), type);
        // Single throws unless the Aster connection yields exactly one futures part.
        var futures = (AsterFuturesUserConnection)new AsterUserConnection(settings, handler).GetUserConnections().Single(c => c.SymbolType == SymbolType.Future);
        Assert.True(await futures.ConnectAsync(null));
        return (futures, symbol);
    }

    /// <summary>
    /// Price is a long in the symbol's tick units, so with the 0.1 tick size 600_000 stands for
    /// 60000.
    /// </summary>
    private static Order Open(Symbol symbol, long price) =>
        new(Guid.NewGuid().ToString("N"), symbol, OrderType.Limit, OrderSide.Buy, DateTime.Now) { Price = price, Quantity = 1, Status = OrderStatus.Open };

    [AvaloniaFact]
    public async Task FuturesModify_CancelsTheOriginalAndPlacesTheMovedOrderAsABatch()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, "[]");
        var (futures, symbol) = await ConnectFuturesAsync(UserConnectionType.Wallet, handler);

        // The first list holds the moved order at 600_000 and the second the original at 590_000.
        await futures.ModifyOrdersAsync([Open(symbol, 600_000)], [Open(symbol, 590_000)], "test", Guid.NewGuid());

        Assert.Equal(HttpMethod.Post, handler.Request?.Method);
        Assert.Equal("/fapi/v3/batchOrders", handler.Request!.RequestUri!.AbsolutePath);
        // The moved order's long price 600_000 times the 0.1 tick gives 60000, so that text must
        // appear in the batchOrders query value.
        Assert.Contains("60000", HttpUtility.ParseQueryString(handler.Request.RequestUri.Query)["batchOrders"]);
    }

    [AvaloniaFact]
    public async Task FuturesBatchCancel_AnOrderTheExchangeRefusesIsReportedByItsOwnIds()
    {
        // The reply is a one-item JSON array whose item is an error, the shape of a batch reply
        // refusing its order.
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """[{"code":-2011,"msg":"Unknown order sent."}]""");
        var (futures, symbol) = await ConnectFuturesAsync(UserConnectionType.ApiKey, handler);
        var order = Open(symbol, 590_000);
        // The reply carries no ids, so the reported ids can only come from the order passed in.
        order.ExchangeOrderID = "42";
        OrderIdInfo? reported = null;
        futures.OnOrderCancelledError += (_, ids) => reported = ids;

        await futures.CancelOrdersAsync([order], "test");

        Assert.Equal("42", reported?.ExchangeId);
        Assert.Equal(order.ClientID, reported?.ClientId);
    }

    [AvaloniaFact]
    public async Task SpotModify_WhenTheCancelIsRefused_PlacesNoReplacement()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.BadRequest, """{"code":-1000,"msg":"An unknown error occurred while processing the request."}""");
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Aster, "ASTTSTUSDT", SymbolType.Spot, 0.1m, 0.001m);
        TradingCore.ExchangeStorage[ExchangeType.Aster].IsConnectSpot = true;
        var settings = new AsterUserConnectionSettings(Guid.NewGuid(), "aster", 0, Colors.White, false, false,
            new ExchangeCredential("0x00000000000000000000000000000000000000a1", Secret, string.Empty, "0x00000000000000000000000000000000000000b2"), UserConnectionType.ApiKey);
        var spot = (AsterSpotUserConnection)new AsterUserConnection(settings, handler).GetUserConnections().Single(c => c.SymbolType == SymbolType.Spot);
        Assert.True(await spot.ConnectAsync(null));

        await spot.ModifyOrdersAsync([Open(symbol, 600_000)], [Open(symbol, 590_000)], "test", Guid.NewGuid());
        // The wait gives any follow-up placement time to reach the handler before Request is read.
        await Task.Delay(200);

        // The original still rests, so the moved order is not sent beside it.
        Assert.Equal(HttpMethod.Delete, handler.Request?.Method);
    }

    [AvaloniaFact]
    public async Task ApiKeyConnection_SignsItsRequestsWithTheSecretsHmac()
    {
        // The reply is shaped like a single-order answer, so the cancel call gets a body with an
        // orderId and clientOrderId.
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"orderId":1,"clientOrderId":"x"}""");
        var (futures, symbol) = await ConnectFuturesAsync(UserConnectionType.ApiKey, handler);

        await futures.CancelOrderAsync(Open(symbol, 590_000), "test");

        var query = handler.Request!.RequestUri!.Query.TrimStart('?');
        // "&signature=" is 11 characters long, so at + 11 is where the signature value begins, and
        // query[..at] is the exact text it signs.
        var at = query.LastIndexOf("&signature=", StringComparison.Ordinal);
        Assert.Equal("0x00000000000000000000000000000000000000a1", ExchangeTestKit.Header(handler.Request, "X-MBX-APIKEY"));
        // The signature is URL-escaped in the query, so it is unescaped before comparing it with
        // the hex HMAC of the signed text.
        Assert.Equal(ExchangeTestKit.HmacHex(Secret, query[..at]), Uri.UnescapeDataString(query[(at + 11)..]));
    }
}
