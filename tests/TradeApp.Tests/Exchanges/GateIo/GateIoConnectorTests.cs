/*
 * Checks Gate.io connector pieces one at a time: the REST service's request signing and error
 * parsing over a canned HTTP handler, the exception converter's label mapping, the order-book
 * update sequence rules, the futures trigger-order and position mappers, and how a user connection
 * handles pushed auto-orders. Service sets up the exchanges before it builds the REST service. Its
 * base URL is a local port that is never reached, because the canned handler answers every
 * request. Tests that add symbols, strategic orders or connections write into the shared
 * TradingCore storage, so the auto-order test removes what it adds in a finally block.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.GateIo;
using TradeApp.TradingSystem.Exchanges.GateIo.Trading;
using TradeApp.TradingSystem.Trading;

using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
namespace TradeApp.Tests.Exchanges.GateIo;

public class GateIoConnectorTests
{
    /// <summary>
    /// The same secret keys the signature service and the test's own HMAC, so the two signatures
    /// match only if the service signs exactly the expected string.
    /// </summary>
    private const string Secret = "gate-secret";

    /// <summary>
    /// Sets up the exchanges before building the service. The HttpClient wraps the canned handler,
    /// which keeps the request it receives so the tests can read its headers and URI afterwards.
    /// </summary>
    private static GateIoRestService Service(CannedReplyHandler handler)
    {
        ExchangeTestKit.EnsureExchanges();
        return new GateIoRestService(new HttpClient(handler), "http://127.0.0.1:9", "gate-key", new GateIoSignatureService(Secret), false);
    }

    [AvaloniaFact]
    public async Task SignedGet_SignsMethodPathRawQueryBodyHashAndSeconds_WithHmacSha512()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, "[]");

        // The query is passed as a dictionary, and the assertions below expect it in insertion
        // order, currency_pair before status, both in the URL and in the signed string.
        await Service(handler).SendSignedAsync<string>("/api/v4/spot/orders", HttpMethod.Get, new SyncDateTime(), 5000, CancellationToken.None,
            new Dictionary<string, object> { { "currency_pair", "BTC_USDT" }, { "status", "open" } });

        var request = handler.Request!;
        var seconds = ExchangeTestKit.Header(request, "Timestamp");
        // A GET carries no body, so the signed string holds the lowercase hex SHA-512 of empty
        // input rather than an empty field.
        var emptyBodyHash = Convert.ToHexStringLower(SHA512.HashData([]));
        // Five fields are joined by newlines: the upper-case method, the path, the raw query
        // without its question mark, the body hash and the Timestamp header. They are signed with
        // HMAC-SHA512 under the secret and written as lowercase hex.
        var expected = Convert.ToHexStringLower(HMACSHA512.HashData(Encoding.UTF8.GetBytes(Secret),
            Encoding.UTF8.GetBytes($"GET\n/api/v4/spot/orders\ncurrency_pair=BTC_USDT&status=open\n{emptyBodyHash}\n{seconds}")));

        // Ten digits means the timestamp is in seconds; a millisecond value would have thirteen
        // digits and would also change the signature.
        Assert.Equal(10, seconds.Length);
        Assert.Equal("/api/v4/spot/orders?currency_pair=BTC_USDT&status=open", request.RequestUri!.PathAndQuery);
        Assert.Equal("gate-key", ExchangeTestKit.Header(request, "KEY"));
        Assert.Equal(expected, ExchangeTestKit.Header(request, "SIGN"));
    }

    [AvaloniaFact]
    public async Task ErrorReply_CarriesTheLabel_AndMapsToItsNotification()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.BadRequest, """{"label":"BALANCE_NOT_ENOUGH","message":"Not enough balance"}""");

        // On a 400 reply the service throws DefaultRestException instead of returning, and the
        // parsed error body comes with it as ApiException.
        var error = await Assert.ThrowsAsync<DefaultRestException>(() => Service(handler).SendSignedAsync<object>(
            "/api/v4/spot/orders", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None));

        Assert.Equal("BALANCE_NOT_ENOUGH", error.ApiException!.Label);
        // BALANCE_NOT_ENOUGH on spot maps to the balance notification. A label the converter has
        // no entry for falls back to the unspecified error.
        Assert.Equal(AppNotification.ExchangeBalanceNotSufficient, new GateIoExceptionConverter().Convert(SymbolType.Spot, error.ApiException).AppNotification);
        Assert.Equal(AppNotification.ExchangeUnspecifiedError, new GateIoExceptionConverter().Convert(SymbolType.Spot, new GateIoApiException("new", "SOMETHING_NEW")).AppNotification);
    }

    /// <summary>
    /// A snapshot of 100 means the next needed ID is 101: 95–105 contains it, 102–110 starts after
    /// it and 90–100 ends before it. The first row shows that a snapshot ID of 0 accepts 500–600, a
    /// range that does not contain 1.
    /// </summary>
    [Theory]
    [InlineData(0L, 500L, 600L, true)]
    [InlineData(100L, 95L, 105L, true)]
    [InlineData(100L, 102L, 110L, false)]
    [InlineData(100L, 90L, 100L, false)]
    public void FirstIncrement_MustCoverTheIdAfterTheSnapshot(long snapshot, long first, long last, bool valid)
    {
        Assert.Equal(valid, new GateIoOrderBookUpdate { FirstUpdateId = first, LastUpdateId = last }.IsFirstProcessedIncrementUpdateValid(snapshot));
    }

    [Fact]
    public void LaterIncrements_MayOverlapButNotSkip_TheDomNeedsThemContiguous()
    {
        // After ID 100 is applied, an update is valid if it starts at or before 101. The update
        // 98–105 overlaps IDs already applied, and 103–105 would skip 101 and 102.
        var contiguous = new GateIoOrderBookUpdate { FirstUpdateId = 101, LastUpdateId = 105 };
        var overlapping = new GateIoOrderBookUpdate { FirstUpdateId = 98, LastUpdateId = 105 };
        var gap = new GateIoOrderBookUpdate { FirstUpdateId = 103, LastUpdateId = 105 };

        Assert.True(contiguous.IsIncrementUpdateValid(100) && overlapping.IsIncrementUpdateValid(100));
        Assert.False(gap.IsIncrementUpdateValid(100));
        // The DOM drops the overlapping update but keeps the contiguous one. ShouldBeDropped drops
        // an update once its last ID, 105 here, has already been applied.
        Assert.False(contiguous.ShouldBeDroppedByDOM(100));
        Assert.True(overlapping.ShouldBeDroppedByDOM(100));
        Assert.True(contiguous.ShouldBeDropped(105));
    }

    [AvaloniaFact]
    public void FuturesPriceOrders_TakeTheSideOfTheSizeSign_OrOfTheRuleWhenTheyCloseThePosition()
    {
        // Tick 0.1 and step 0.0001. AddSymbol registers the symbol with the shared Gate.io
        // exchange that ToOrder is given.
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.GateIo, "GTTST_USDT", SymbolType.Future, 0.1m, 0.0001m);
        symbol.ContractValue = 0.0001m;
        var exchange = TradingCore.ExchangeStorage[ExchangeType.GateIo];
        // Builds a price-triggered futures order whose only variables are its size and its trigger
        // rule; the price is 0 and the trigger is 61,000.
        GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest> PriceOrder(int size, int rule) => new()
        {
            Id = 1, Order = new GateIoFuturesTriggerOrderInitialRest { Contract = "GTTST_USDT", Quantity = size, Price = 0, Text = "t-1" },
            Trigger = new GateIoFuturesTriggerOrderTrigger { Price = 61_000m, Rule = rule },
        };

        // A sale of 2 contracts once the price rises to 61,000 (a long's take-profit), and a close of the position there (a short's stop).
        Assert.Equal(OrderSide.Sell, PriceOrder(-2, 1).ToOrder(exchange).Side);
        // Size 0 closes the position, so the side cannot come from the sign and is taken from the
        // rule instead: rule 1 gives Buy.
        Assert.Equal(OrderSide.Buy, PriceOrder(0, 1).ToOrder(exchange).Side);
    }

    /// <summary>A position's stop told on futures.autoorders in its initial version (text "0") takes the client ID of the strategic stop with its order ID.</summary>
    [AvaloniaFact]
    public async Task FuturesAutoOrder_WithZeroText_TakesTheClientIdOfItsStrategicStop()
    {
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.GateIo, "GTSL_USDT", SymbolType.Future, 0.1m, 0.0001m);
        symbol.ContractValue = 0.0001m;
        var connection = TradingCore.ExchangeStorage[ExchangeType.GateIo].AddUserConnection(new GateIoUserConnectionSettings(Guid.NewGuid(), "auto-orders", 0, default, false, true,
            new ExchangeCredential("gate-key", Secret)));
        // The cast to the concrete handler is needed to call AddStrategicOrder and
        // RemoveStrategicOrder.
        var handler = (StrategicOrderHandler)TradingCore.TradingSystem.StrategicOrderHandler;
        // The exchange order ID 4242 is what links this stop to the pushed auto-order, whose Id is
        // also 4242.
        var stop = new Order("t-sl-1", symbol, OrderType.StopLoss, OrderSide.Sell, DateTime.UtcNow) { ExchangeConnectionID = connection.ID, ExchangeOrderID = "4242", StopPrice = symbol.GetLongPrice(60_000m) };
        handler.AddStrategicOrder(stop);
        try
        {
            var initial = new GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialSocket>
            {
                Id = 4242, Order = new GateIoFuturesTriggerOrderInitialSocket { Contract = "GTSL_USDT", Price = 0, Text = "0" },
                Trigger = new GateIoFuturesTriggerOrderTrigger { Price = 60_000m, Rule = 2 },
            };
            // ProcessAutoOrders is non-public, so it is reached by reflection on the futures user
            // connection. The argument array wraps a batch holding one pushed order.
            typeof(GateIoFuturesUserConnection).GetMethod("ProcessAutoOrders", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(connection.GetUserConnection(SymbolType.Future), [new[] { initial }]);

            // The order is found in the account under 4242 and carries the stop's client ID
            // instead of the text "0".
            Assert.Equal("t-sl-1", connection.Account.GetOrder("4242")?.ClientID);
        }
        finally
        {
            // These are removed even when an assertion fails, because the handler and the exchange
            // storage are shared with later tests.
            handler.RemoveStrategicOrder(stop);
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    [Fact]
    public void FuturesPosition_ContractsAreCountedInCoins_KeepingTheShortSign()
    {
        // With contract value 0.0001, -30 contracts is -0.003 coins, which is -30 steps at step
        // 0.0001. The entry price 43000.5 at tick 0.1 is 430005 ticks.
        var symbol = new Symbol("BTC_USDT", ExchangeType.GateIo, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.0001m, ContractValue = 0.0001m };
        var reply = ExchangeTestKit.Read<GateIoFuturesPosition>("""{"contract":"BTC_USDT","size":-30,"entry_price":"43000.5","unrealised_pnl":"-1.2","adl_ranking":2,"leverage":"10"}""");

        var position = reply.ToPosition(symbol)!;

        Assert.Equal(-30L, position.Quantity);
        Assert.Equal(430005L, position.EntryPrice);
        Assert.Equal(-1.2m, position.UnrealizedPnl);
        // A position with no contract size maps to null rather than to an empty position.
        Assert.Null(new GateIoFuturesPosition().ToPosition(symbol));
    }
}
