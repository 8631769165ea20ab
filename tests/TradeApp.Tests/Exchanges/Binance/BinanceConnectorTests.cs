using System.Globalization;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Core.UserNotifications;
using TradeApp.Models.Notification;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.BraroroLink;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Exchanges.Binance.MarketData;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.Binance;

/// <summary>
/// The Binance connector as the program joins it (TradingCore's exchange storage, the Binance
/// exchange, its market-data provider and user connection) against the stand-in exchange.
/// </summary>
public sealed class BinanceConnectorTests
{
    [AvaloniaFact]
    public async Task SymbolsLoadAndTheOrderBookFillsAndMoves()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        // Connected once a process (the user-connection test may have connected it first).
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        // A connect beside one in progress (another test's, or a reconnect) returns at once: the symbols come with that one.
        await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.IsReady);
        var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
        Assert.True(bid < ask);
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask);
    }

    [AvaloniaFact]
    public async Task UserConnection_LimitOrderRestsAndIsCancelled_CrossingOrderFillsIntoAPosition()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        // The program connects the exchange's market data (its symbols) before any account.
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        Assert.Equal(ExchangeStatus.Connected, connection.Status);
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetAsset("USDT", AssetType.Future) is not null);

        var resting = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow)
        {
            Price = symbol.GetLongPrice(50_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC,
        };
        Order? Own(Order order) => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == order.ClientID);
        await futures.PlaceNewOrderAsync(resting, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting)?.Status == OrderStatus.Open);
        await futures.CancelOrderAsync(Own(resting)!, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting) is null or { Status: OrderStatus.Cancelled });

        var crossing = new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.02m };
        await futures.PlaceNewOrderAsync(crossing, "test");
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == symbol.GetLongQuantity(0.02m));
        await ExchangeTestKit.RemoveConnectionAsync(connection);
    }

    /// <summary>
    /// A second connect of the market data while one is in progress (the settings window's, a user
    /// connection's or a retry of an earlier connect) leaves it alone: it would otherwise find the
    /// feeds already connected, fail, and its disconnect would drop them.
    /// </summary>
    [AvaloniaFact]
    public async Task ASecondMarketDataConnectBesideOneInProgressLeavesItsFeedsConnected()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        await exchange.DisconnectMarketDataAsync();

        var first = exchange.MarketDataProvider.ConnectAsync();
        var second = exchange.MarketDataProvider.ConnectAsync();

        Assert.False(await second);
        Assert.True(await first);
        Assert.Equal(ConnectionStatus.Connected, exchange.MarketDataProvider.Status);
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Future), s => s.Name == "BTCUSDT");
    }

    /// <summary>
    /// A connection switched off and on again (renamed between, as the settings allow) comes up
    /// Connected, futures and spot, as it did the first time: not left InProgress with its futures
    /// part refused on its way back to Connected.
    /// </summary>
    [AvaloniaFact]
    public async Task UserConnection_DisconnectedRenamedAndConnectedAgain_IsConnected()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "off-on", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        await connection.DisconnectAsync();
        connection.Settings.Title = "renamed";

        Assert.True(await connection.ConnectAsync());
        Assert.Equal(ExchangeStatus.Connected, connection.Status);
        Assert.Equal(ConnectionStatus.Connected, connection.GetUserConnection(SymbolType.Future)!.Status);
        await ExchangeTestKit.RemoveConnectionAsync(connection);
    }

    /// <summary>
    /// A round trip (three market buys, then one market sell of them all) closes the position into
    /// one deal of its size whose result is what the prices give. The position read again over REST
    /// after each fill (the exchange's size and entry, no trades) keeps the trades it holds: the
    /// positions row shows their average price, and the deal opens at the first buy's time and price.
    /// </summary>
    [AvaloniaFact]
    public async Task UserConnection_ThreeBuysClosedByOneSell_MakeOneDealOpenedAtTheFirstBuy()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "ETHUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "round-trip", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "ETHUSDT"));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "ETHUSDT");

        var first = new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m };
        await futures.PlaceNewOrderAsync(first, "test");
        // Until the positions read again after the fill are in: the exchange's entry is the one fill's price.
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol) is { EntryPrice: > 0 } p && p.Quantity == symbol.GetLongQuantity(0.001m));
        var position = connection.Account.GetPosition(symbol)!;
        var (openPrice, openTime) = (position.EntryPrice, connection.Account.GetOrders().Single(o => o.ClientID == first.ClientID).UpdateTime);
        Assert.Equal(symbol.GetRealPrice(openPrice), new PositionRecord(connection.Account, position, "round-trip").AveragePrice);

        for (var i = 2; i <= 3; i++)
        {
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m }, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == symbol.GetLongQuantity(0.001m * i));
        }

        await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = 0.003m }, "test");
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetFinancialResults().Any(r => r.Symbol == symbol));

        var deal = Assert.Single(connection.Account.GetDeals(), d => d.Symbol == symbol);
        Assert.Equal(symbol.GetLongQuantity(0.003m), deal.MaxQuantity);
        Assert.Equal((openTime, openPrice), (deal.OpenTime, deal.OpenPriceLong));
        Assert.InRange(deal.Profit, -1m, 1m);
        Assert.Equal(deal.Profit, Assert.Single(connection.Account.GetFinancialResults(), r => r.Symbol == symbol).FinRes);
        await ExchangeTestKit.RemoveConnectionAsync(connection);
    }

    /// <summary>
    /// A stop that closes the position (as the DOM's AutoStop makes it) goes to the exchange as a
    /// conditional order: it rests open, a connection made after it lists it among its open
    /// orders, and it is cancelled.
    /// </summary>
    [AvaloniaFact]
    public async Task UserConnection_PositionStopRestsIsListedAndIsCancelled()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        BinanceUserConnectionSettings Settings(string title) => new(Guid.NewGuid(), title, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey));
        var connection = exchange.AddUserConnection(Settings("stop"));
        var listing = exchange.AddUserConnection(Settings("listing"));
        try
        {
            Assert.True(await connection.ConnectAsync());
            var futures = connection.GetUserConnection(SymbolType.Future)!;
            await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"));
            var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
            var stop = new Order(string.Empty, symbol, OrderType.StopLoss, OrderSide.Sell, DateTime.UtcNow)
            {
                StopPrice = symbol.GetLongPrice(50_000m), IsPositionClose = true, TimeInForce = TimeInForce.GTC,
            };
            Order? Own(TradeApp.TradingSystem.Interfaces.IExchangeUserConnection c) => c.Account.GetOrders().FirstOrDefault(o => o.ClientID == stop.ClientID);

            await futures.PlaceNewOrderAsync(stop, "test");
            await ExchangeTestKit.WaitForAsync(() => Own(connection)?.Status == OrderStatus.Open, "the stop does not rest");
            Assert.True(await listing.ConnectAsync());
            await ExchangeTestKit.WaitForAsync(() => Own(listing) is { Status: OrderStatus.Open, Type: OrderType.StopLoss } o && o.StopPrice == stop.StopPrice, "the stop is not listed");
            await futures.CancelOrderAsync(Own(connection)!, "test");
            await ExchangeTestKit.WaitForAsync(() => Own(connection)?.Status == OrderStatus.Cancelled, "the stop is not cancelled");
        }
        finally
        {
            await ExchangeTestKit.RemoveConnectionAsync(connection);
            await ExchangeTestKit.RemoveConnectionAsync(listing);
        }
    }

    /// <summary>
    /// A position's stop cancelled together with the other orders of its symbol (as cancelling
    /// all but the strategic orders does) is cancelled as the conditional order it is.
    /// </summary>
    [AvaloniaFact]
    public async Task UserConnection_PositionStopCancelledWithTheSymbolsOrders_IsCancelled()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "batch-cancel", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        try
        {
            Assert.True(await connection.ConnectAsync());
            var futures = connection.GetUserConnection(SymbolType.Future)!;
            await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"));
            var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
            var quantity = connection.Account.GetPosition(symbol)?.Quantity ?? 0;
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.01m }, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == quantity + symbol.GetLongQuantity(0.01m));
            var stop = new Order(string.Empty, symbol, OrderType.StopLoss, OrderSide.Sell, DateTime.UtcNow)
            {
                StopPrice = symbol.GetLongPrice(50_000m), IsPositionClose = true, TimeInForce = TimeInForce.GTC,
            };
            Order? Own() => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == stop.ClientID);

            await futures.PlaceNewOrderAsync(stop, "test");
            await ExchangeTestKit.WaitForAsync(() => Own()?.Status == OrderStatus.Open, "the stop does not rest");
            var own = Own()!;
            own.Position ??= connection.Account.GetPosition(symbol);
            await futures.CancelOrdersAsync([own], "test");
            await ExchangeTestKit.WaitForAsync(() => Own()?.Status == OrderStatus.Cancelled, "the stop is not cancelled");
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = 0.01m }, "test");
            await ExchangeTestKit.WaitForAsync(() => (connection.Account.GetPosition(symbol)?.Quantity ?? 0) == quantity);
        }
        finally
        {
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    /// <summary>
    /// A Binance Link connection has its key checked with the account server before it connects:
    /// the account stand-in cannot read the key (it comes encrypted for the real server) and
    /// answers that it is unknown, so the Link connection is refused with the wrong-type message.
    /// </summary>
    [AvaloniaFact]
    public async Task ABinanceLinkConnectionWhoseKeyTheAccountServerDoesNotKnowIsRefused()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro];
        var connection = exchange.AddUserConnection(new BraroroUserConnectionSettings(Guid.NewGuid(), "link", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));

        Assert.False(await connection.ConnectAsync());
        Assert.Equal(ExchangeStatus.Disconnected, connection.Status);
        var message = NotificationService.GetNotificationMessage(AppNotificationInfoAttribute.GetAttribute(AppNotification.ExchangeInvalidExchangeConnectionType))!;
        Assert.Contains(connection.History, line => line.EndsWith(message, StringComparison.Ordinal));
    }

    /// <summary>
    /// A stop-limit from a spot DOM (STOP_LOSS_LIMIT on the order call) rests until a trade reaches its stop price: a connection
    /// made after it lists it, cancel-all cancels it; placed again a few ticks under the best bid, it fires once a sale pushes
    /// the price to it, and the same order is filled.
    /// </summary>
    [AvaloniaFact]
    public async Task SpotUserConnection_StopLimitRestsIsListedFiresAndIsCancelled()
    {
        await ExchangeTestKit.StandInSpotAsync("ETHUSDT");
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        BinanceUserConnectionSettings Settings(string title) => new(Guid.NewGuid(), title, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey));
        var connection = exchange.AddUserConnection(Settings("spot stop"));
        var listing = exchange.AddUserConnection(Settings("spot listing"));
        try
        {
            Assert.True(await connection.ConnectAsync());
            var spot = connection.GetUserConnection(SymbolType.Spot)!;
            await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Any(s => s.Name == "ETHUSDT"));
            var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "ETHUSDT");
            await ExchangeTestKit.BookMovesAsync(exchange, symbol);
            var stop = new Order(string.Empty, symbol, OrderType.StopLimit, OrderSide.Sell, DateTime.UtcNow);
            Order? Own(TradeApp.TradingSystem.Interfaces.IExchangeUserConnection c) => c.Account.GetOrders().FirstOrDefault(o => o.ClientID == stop.ClientID);
            Task PlaceStopAsync(decimal price)
            {
                stop = new Order(string.Empty, symbol, OrderType.StopLimit, OrderSide.Sell, DateTime.UtcNow)
                {
                    StopPrice = symbol.GetLongPrice(price), Price = symbol.GetLongPrice(price - 100 * symbol.TickSize), Quantity = 1m, TimeInForce = TimeInForce.GTC,
                };
                return spot.PlaceNewOrderAsync(stop, "test");
            }

            await PlaceStopAsync(2_000m);
            await ExchangeTestKit.WaitForAsync(() => Own(connection) is { Status: OrderStatus.Open, Type: OrderType.StopLimit } o && o.StopPrice == stop.StopPrice, "the stop does not rest");
            Assert.True(await listing.ConnectAsync());
            await ExchangeTestKit.WaitForAsync(() => Own(listing) is { Status: OrderStatus.Open } o && o.StopPrice == stop.StopPrice, "the stop is not listed");
            await spot.CancelAllOrdersAsync(symbol, "test");
            await ExchangeTestKit.WaitForAsync(() => Own(connection)?.Status == OrderStatus.Cancelled, "the stop is not cancelled by cancel-all");

            await PlaceStopAsync(symbol.GetRealPrice(Math.Min(symbol.OrderBook.BestBid, symbol.LastTick?.Price ?? long.MaxValue)) - 4 * symbol.TickSize);
            await ExchangeTestKit.WaitForAsync(() => Own(connection)?.Status == OrderStatus.Open, "the near stop does not rest");
            await spot.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = 5m }, "test");
            await ExchangeTestKit.WaitForAsync(() => Own(connection) is { Status: OrderStatus.Filled } o && o.ExecutedQuantity == 1m, "the stop does not fire");
        }
        finally
        {
            await ExchangeTestKit.RemoveConnectionAsync(connection);
            await ExchangeTestKit.RemoveConnectionAsync(listing);
        }
    }

    /// <summary>
    /// Spot orders are filled through the user stream's executionReport, whose trade names the
    /// commission's asset: a market buy and the sell back each leave the open orders as filled.
    /// </summary>
    [AvaloniaFact]
    public async Task SpotUserConnection_FilledOrdersLeaveTheOpenOrders()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Any(s => s.Name == "BTCUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "spot", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        var spot = connection.GetUserConnection(SymbolType.Spot)!;
        await ExchangeTestKit.WaitForAsync(() => exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Any(s => s.Name == "BTCUSDT"));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "BTCUSDT");

        foreach (var side in new[] { OrderSide.Buy, OrderSide.Sell })
        {
            var order = new Order(string.Empty, symbol, OrderType.Market, side, DateTime.UtcNow) { Quantity = 0.001m };
            await spot.PlaceNewOrderAsync(order, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetOrders().Any(o => o.ClientID == order.ClientID && o.Status == OrderStatus.Filled),
                $"the {side} stays open: {connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == order.ClientID)?.Status}");
        }
        await ExchangeTestKit.RemoveConnectionAsync(connection);
    }

    /// <summary>
    /// A spot move is one cancel-replace call: when its reply tells that the cancel failed, nothing
    /// new was placed, so the replacement is answered as not placed and the moved copy goes back to
    /// the price the still resting order has.
    /// </summary>
    [AvaloniaFact]
    public async Task SpotModify_ACancelReplaceWhoseCancelFailed_AnswersTheReplacementAndKeepsThePrice()
    {
        var handler = new CannedReplyHandler(System.Net.HttpStatusCode.OK,
            """{"cancelResult":"FAILURE","newOrderResult":"NOT_ATTEMPTED","cancelResponse":{"code":-2011,"msg":"Unknown order sent."},"newOrderResponse":null}""");
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Binance, "BNBTSTUSDT", SymbolType.Spot, 0.01m, 0.001m);
        TradingCore.ExchangeStorage[ExchangeType.Binance].IsConnectSpot = true;
        var connection = new TradeApp.TradingSystem.Exchanges.Binance.Trading.BinanceUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "canned", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)), handler);
        var spot = connection.GetUserConnection(SymbolType.Spot)!;
        Assert.True(await spot.ConnectAsync(null));
        var resting = new Order(Guid.NewGuid().ToString("N"), symbol, OrderType.Limit, OrderSide.Buy, DateTime.Now) { Price = 590_000, Quantity = 1, Status = OrderStatus.Open };
        var moved = resting.Clone(spot, false);
        moved.Price = 600_000;
        var notPlaced = new List<string>();
        spot.OnOrderPlacedError += (_, ids) => notPlaced.Add(ids.ClientId);

        await spot.ModifyOrdersAsync([moved], [resting], "test", Guid.NewGuid());

        await ExchangeTestKit.WaitForAsync(() => notPlaced.Count > 0, "the replacement is never answered", 3);
        Assert.DoesNotContain(resting.ClientID, notPlaced);
        Assert.Equal(resting.Price, moved.Price);
    }

    [Fact]
    public void RateLimitError_PointsToTheBanArticleOnlyWhenTheMessageTellsOfABan()
    {
        var converter = new BinanceExceptionConverter();

        Assert.Equal("BinanceExceptionBannedUntil", converter.Convert(SymbolType.Spot, new DefaultApiException("Way too many requests; IP banned until 1700000000000.", -1003))!.KnowledgeBaseLink);
        Assert.Equal("KBTooMuchRequests", converter.Convert(SymbolType.Spot, new DefaultApiException("Too many requests.", -1003))!.KnowledgeBaseLink);
    }

    [Fact]
    public void StreamNames_LowerCaseTheSymbolAlikeInEveryCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        try
        {
            Assert.Equal("wss://stream/ws/linkusdt@aggTrade", BinanceMarketDataProviderHelper.FormatRawEndPointUrl("wss://stream", "LINKUSDT", "@aggTrade"));
            Assert.Equal("wss://stream/stream?streams=linkusdt@depth", BinanceMarketDataProviderHelper.FormatCombinedEndPointUrl("wss://stream", "LINKUSDT", ["@depth"]));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
