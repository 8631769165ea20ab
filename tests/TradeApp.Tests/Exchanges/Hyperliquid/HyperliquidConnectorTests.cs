/*
 * Checks Hyperliquid connector pieces: the order and position mappers, the private
 * purchasing-power helper, and how a market order is turned into a request. It also covers batch
 * cancellation through a user connection over a canned HTTP handler, the exception converter's
 * message matching and the two-hour candle interval. Symbols are added to the shared Hyperliquid
 * exchange through ExchangeTestKit. The purchasing-power test changes the global OrdersInDollars
 * setting, so it saves the setting first and restores it afterwards.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;

namespace TradeApp.Tests.Exchanges.Hyperliquid;

public class HyperliquidConnectorTests
{
    [AvaloniaFact]
    public void OrderUpdate_GivesSideFilledPartAndTheStreamedStatus()
    {
        ExchangeTestKit.AddSymbol(ExchangeType.Hyperliquid, "HLTEST", SymbolType.Future, 0.5m, 0.0001m);
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid];
        var update = ExchangeTestKit.Read<HyperliquidOrderMessage[]>(
            """[{"order":{"coin":"HLTEST","side":"A","limitPx":"64000.5","sz":"0.5","oid":123,"timestamp":1700000000000,"origSz":"2","cloid":"0x1"},"status":"canceled","statusTimestamp":1700000000100}]""");

        // Side "A" maps to Sell. The quantity comes from origSz, 2, and sz 0.5 is what remains, so
        // the executed quantity is 2 - 0.5 = 1.5. The streamed status "canceled" becomes
        // Cancelled.
        var order = update[0].ToOrder(exchange, SymbolType.Future)!;

        Assert.Equal(OrderSide.Sell, order.Side);
        Assert.Equal("123", order.ExchangeOrderID);
        Assert.Equal(2m, order.Quantity);
        Assert.Equal(1.5m, order.ExecutedQuantity);
        Assert.Equal(OrderStatus.Cancelled, order.Status);
        Assert.Equal(OrderType.Limit, order.Type);
        // A coin the exchange does not list gives null instead of an order.
        Assert.Null(new HyperliquidOrderMessage { Order = new() { Symbol = "NOSUCH" } }.ToOrder(exchange, SymbolType.Future));
    }

    [AvaloniaFact]
    public void Position_KeepsTheSignedSize_EmptyOneIsNone()
    {
        ExchangeTestKit.AddSymbol(ExchangeType.Hyperliquid, "HLPOS", SymbolType.Future, 0.5m, 0.0001m);
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid];

        // A quantity of -0.25 at step 0.0001 is -2500 steps, and the short's sign is kept.
        var position = new HyperliuqidPositionData { Symbol = "HLPOS", EntryPrice = 64000.5m, Quantity = -0.25m, UnrealizedPnl = -1.5m }.ToPosition(exchange)!;

        Assert.Equal(-2500L, position.Quantity);
        Assert.Equal(-1.5m, position.UnrealizedPnl);
        // A position with no size is treated as none, so the mapper returns null.
        Assert.Null(new HyperliuqidPositionData { Symbol = "HLPOS" }.ToPosition(exchange));
    }

    [AvaloniaFact]
    public void PurchasingPower_IsTheNotional_AlsoWhenOrdersAreInUnits()
    {
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Hyperliquid, "HLPOWER", SymbolType.Future, 0.5m, 0.0001m);
        // A tick at 25 gives the symbol the price used below to turn the notional into units.
        symbol.OnTickUpdate(new Tick(symbol, symbol.GetLongPrice(25m), 1, DateTime.UtcNow, OrderSide.Buy));
        // GetMaxPurchasing is private and static, so it is called by reflection with a null
        // target.
        var getMaxPurchasing = typeof(HyperliquidFuturesUserConnection).GetMethod("GetMaxPurchasing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var inDollars = ProgramCore.ConfigManager.DOM.OrdersInDollars;
        try
        {
            // Orders are set to units, so the first assertion shows that a request for the
            // notional does not depend on this setting.
            ProgramCore.ConfigManager.DOM.OrdersInDollars = false;

            // Balance 100 at leverage 5: GetMaxPurchasingPower asks for the notional, 500; a position size in units is 500 / 25 = 20.
            Assert.Equal(500m, getMaxPurchasing.Invoke(null, [symbol, 5m, 100m, true]));
            Assert.Equal(20m, getMaxPurchasing.Invoke(null, [symbol, 5m, 100m, false]));
        }
        finally
        {
            // The setting is restored because the config is global and other tests read it.
            ProgramCore.ConfigManager.DOM.OrdersInDollars = inDollars;
        }
    }

    [AvaloniaFact]
    public void MarketOrder_IsSentAsALimitPricedAHundredTicksThroughTheBook()
    {
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Hyperliquid, "HLMARKET", SymbolType.Future, 0.5m, 0.0001m);
        // The futures provider gives it its book, as it does to the symbols it loads.
        symbol.Initialize(TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].MarketDataProvider[SymbolType.Future]);
        // The snapshot puts one level on each side: best ask 64000.5 and best bid 64000.
        symbol.OrderBook.ForceUpdate(new HyperliquidOrderBookUpdate
        {
            IsSnapshot = true, LastUpdateId = 1, Asks = [new(symbol.GetLongPrice(64000.5m), 1)], Bids = [new(symbol.GetLongPrice(64000m), 1)],
        });

        // GenerateOrderQuery is static and returns the request fields as a dictionary, with "p"
        // holding the price and "t" the order type.
        var buy = HyperliquidBaseUserConnection.GenerateOrderQuery(new Order("0x1", symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.02m });
        var sell = HyperliquidBaseUserConnection.GenerateOrderQuery(new Order("0x2", symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = 0.02m });

        // Tick 0.5: a buy at the best ask plus 50, a sell at the best bid minus 50, both of the limit type.
        Assert.Equal(("64050.5", "63950"), (buy["p"], sell["p"]));
        // The type entry holds a "limit" key, so the market order is sent as a limit order.
        Assert.True(((Dictionary<string, object>)buy["t"]).ContainsKey("limit"));
    }

    [AvaloniaFact]
    public async Task BatchCancel_AnOrderWithoutAnExchangeIdIsLeftOut_TheStatusGoesToTheOrderSent()
    {
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Hyperliquid, "HLCANCEL", SymbolType.Future, 0.5m, 0.0001m);
        // Futures are switched on for the shared exchange before the connection is built.
        TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].IsConnectFutures = true;
        // The reply carries a single status, and it must be paired with the only order actually
        // sent.
        var handler = new CannedReplyHandler(HttpStatusCode.OK, """{"status":"ok","response":{"type":"cancel","data":{"statuses":["success"]}}}""");
        var settings = new HyperliquidUserConnectionSettings(Guid.NewGuid(), "hl", 0, default, false, true, new ExchangeCredential("0x00000000000000000000000000000000000000a1", new string('c', 64)));
        // The connection is built over the canned handler, and its futures user connection is
        // picked from the ones it creates.
        var futures = new HyperliquidUserConnection(settings, handler).GetUserConnections().Single(c => c.SymbolType == SymbolType.Future);
        Assert.True(await futures.ConnectAsync(null));
        var cancelled = new List<string>();
        // Cancelled client IDs are collected from the event, which shows the test which order the
        // single status was given to.
        futures.OnOrderCancelled += (_, e) => cancelled.Add(e.ClientOrderID);

        // The first is still being placed (no exchange id yet); only the second is in the request, and the one status is its.
        await futures.CancelOrdersAsync([new Order("0x1", symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow), new Order("0x2", symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow) { ExchangeOrderID = "42" }], "test");

        // Only 0x2 is reported; the order without an exchange ID raises no cancel event.
        Assert.Equal(["0x2"], cancelled);
    }

    /// <summary>
    /// Both margin messages begin with the same words. The longer one, about decreasing leverage,
    /// maps to LeverageBelowAllowance and the shorter one to MinLeverageRatio. A text the converter
    /// does not know falls back to the unspecified error.
    /// </summary>
    [Theory]
    [InlineData("Order must have minimum value of $10.", AppNotification.ExchangeMinLotFilter)]
    [InlineData("Cross position does not have sufficient margin available to decrease leverage. asset=0", AppNotification.ExchangeLeverageBelowAllowance)]
    [InlineData("Cross position does not have sufficient margin.", AppNotification.ExchangeMinLeverageRatio)]
    [InlineData("Something new", AppNotification.ExchangeUnspecifiedError)]
    public void RefusalTexts_MapByTheirMostSpecificPrefix(string message, AppNotification expected)
    {
        // Code 0 is passed, so only the message text decides the notification.
        Assert.Equal(expected, new HyperliquidExceptionConverter().Convert(SymbolType.Future, new DefaultApiException(message, 0)).AppNotification);
    }

    [Fact]
    public void TwoHourCandles_AreAskedForAsTwoHours_AndReadBackAsTwoHours()
    {
        var candle = ExchangeTestKit.Read<HyperliquidKline>(
            """{"t":1700000000000,"T":1700007199999,"s":"BTC","i":"2h","o":"64000","c":"64100","h":"64200","l":"63900","v":"1.5","n":3}""");

        // On the request side, TwoHours converts to the member whose value is "2h".
        Assert.Equal("2h", HyperliquidEnumConverter.ConvertToKlineIntervalType(KlineIntervalType.TwoHours).GetEnumMemberValue());
        // On the read side, a candle with interval "2h" maps back to TwoHours.
        Assert.Equal(KlineIntervalType.TwoHours, candle.ToKline().IntervalType);
    }
}
