using System.Net;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Bybit;

namespace TradeApp.Tests.Exchanges.Bybit;

public class BybitConnectorTests
{
    private const string Secret = "bybit-secret";

    private static BybitRestService Service(CannedReplyHandler handler)
    {
        ExchangeTestKit.EnsureExchanges();
        return new BybitRestService(new HttpClient(handler), "http://127.0.0.1:9", "bybit-key", new BybitSignatureService(Secret), false);
    }

    [AvaloniaFact]
    public async Task SignedGet_SignsTimestampKeyWindowAndQuery_InLowercaseHex()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"retCode":0,"retMsg":"OK","result":{}}""");

        await Service(handler).SendSignedAsync<string>("/v5/order/realtime", HttpMethod.Get, new SyncDateTime(), 5000, CancellationToken.None,
            new Dictionary<string, object?> { { "category", "linear" }, { "symbol", "BTCUSDT" } });

        var request = handler.Request!;
        var timestamp = ExchangeTestKit.Header(request, "X-BAPI-TIMESTAMP");
        Assert.Equal("/v5/order/realtime?category=linear&symbol=BTCUSDT", request.RequestUri!.PathAndQuery);
        Assert.Equal("bybit-key", ExchangeTestKit.Header(request, "X-BAPI-API-KEY"));
        Assert.Equal("5000", ExchangeTestKit.Header(request, "X-BAPI-RECV-WINDOW"));
        Assert.Equal(ExchangeTestKit.HmacHex(Secret, timestamp + "bybit-key5000category=linear&symbol=BTCUSDT"), ExchangeTestKit.Header(request, "X-BAPI-SIGN"));
    }

    [AvaloniaFact]
    public async Task ErrorReply_CarriesTheExchangeCode_AndMapsToItsNotification()
    {
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"retCode":110004,"retMsg":"Insufficient wallet balance","result":{},"retExtInfo":{},"time":1700000000000}""");

        var error = await Assert.ThrowsAsync<DefaultRestException>(() => Service(handler).SendSignedAsync<BybitRestResponse<object, object>>(
            "/v5/order/create", HttpMethod.Post, new SyncDateTime(), 5000, CancellationToken.None, content: """{"symbol":"BTCUSDT"}"""));

        Assert.Equal(110004, error.ApiException!.Code);
        Assert.Equal(AppNotification.ExchangeBalanceNotSufficient, new BybitExceptionConverter().Convert(SymbolType.Future, error.ApiException)!.AppNotification);
    }

    [Theory]
    [InlineData(10001, "symbol is not supported", AppNotification.ExchangeSymbolIsNotSupported)]
    [InlineData(10001, "position idx not match position mode", AppNotification.ExchangeHedgingModeEnabled)]
    [InlineData(10001, "", AppNotification.ExchangeInvalidRequest)]
    [InlineData(424242, "access too frequent", AppNotification.ExchangeTooManyVisits)]
    [InlineData(424242, "whatever", AppNotification.ExchangeUnspecifiedError)]
    public void ErrorCodeWithoutATableEntry_IsTriedByItsMessage(int code, string message, AppNotification expected)
    {
        Assert.Equal(expected, new BybitExceptionConverter().Convert(SymbolType.Future, new DefaultApiException(message, code))!.AppNotification);
    }

    [AvaloniaFact]
    public void Orders_MarketSpotBuyIsCountedInBaseAtTheTriggerPrice_FuturesTakeProfitTriggersAtItsPrice()
    {
        ExchangeTestKit.AddSymbol(ExchangeType.Bybit, "BYTSTUSDT", SymbolType.Spot, 0.01m, 0.001m);
        ExchangeTestKit.AddSymbol(ExchangeType.Bybit, "BYTSTUSDT", SymbolType.Future, 0.1m, 0.001m);
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Bybit];

        var marketBuy = new BybitOrder { OrderId = "1", Symbol = "BYTSTUSDT", Side = BybitOrderSide.Buy, OrderType = BybitOrderType.Market, Status = BybitOrderStatus.New, Quantity = 100m, TriggerPrice = 20m }
            .ToOrder(exchange, SymbolType.Spot);
        var takeProfit = new BybitOrder { OrderId = "2", Symbol = "BYTSTUSDT", Side = BybitOrderSide.Sell, OrderType = BybitOrderType.Limit, StopOrderType = BybitStopOrderType.TakeProfit, Status = BybitOrderStatus.Untriggered, Quantity = 1m, Price = 30000.5m }
            .ToOrder(exchange, SymbolType.Future);

        Assert.Equal(5m, marketBuy.Quantity);
        Assert.Equal(OrderSide.Buy, marketBuy.Side);
        Assert.Equal(OrderType.TakeProfit, takeProfit.Type);
        Assert.Equal(takeProfit.Price, takeProfit.StopPrice);
        Assert.Equal(300005L, takeProfit.Price);
        Assert.Null(new BybitOrder { Symbol = "NOSUCH", Side = BybitOrderSide.Buy, OrderType = BybitOrderType.Limit }.ToOrder(exchange, SymbolType.Spot));
    }

    [AvaloniaFact]
    public void Positions_SellSideIsNegative_EmptySlotIsNone()
    {
        ExchangeTestKit.AddSymbol(ExchangeType.Bybit, "BYPOSUSDT", SymbolType.Future, 0.1m, 0.001m);
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Bybit];

        var shortPosition = new BybitPosition { Symbol = "BYPOSUSDT", Side = BybitPositionSide.Sell, Quantity = 0.25m, EntryPrice = 100.5m, AdlRankIndicator = 7 }.ToPosition(exchange, SymbolType.Future);

        Assert.Equal(-250L, shortPosition.Quantity);
        Assert.Equal(1005L, shortPosition.EntryPrice);
        Assert.Equal((byte)5, shortPosition.AdlRiskLevel);
        Assert.Null(new BybitPosition { Symbol = "BYPOSUSDT", Side = BybitPositionSide.None, Quantity = 0m }.ToPosition(exchange, SymbolType.Future));
    }
}
