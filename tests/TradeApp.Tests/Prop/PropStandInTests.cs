using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Models.Authorization;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Stubs.PropServers;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.TradingSystem;
using TradeApp.Tests.Windows;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.PropBraroro;
using TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;

namespace TradeApp.Tests.Prop;

/// <summary>
/// Prop mode's jobs against the stand-in prop servers (on free ports): sign-in through the prop
/// authorizer as the sign-in window runs it, then the prop exchange with its one user connection
/// as TradingCore sets it up, connected to the servers the login reply names (trading, market
/// data, history); its orders, quotes, bars and the DOM's clusters.
/// </summary>
[Collection(nameof(PropLoginServiceTests))]
public sealed class PropStandInTests
{
    private sealed record Session(PropServersApp Servers, PropBraroroExchange Exchange, IExchangeUserConnection Connection) : IAsyncDisposable
    {
        public Symbol Symbol => Exchange.SymbolStorage["Sberbank", SymbolType.Unified]!;

        public async ValueTask DisposeAsync()
        {
            await Connection.DisconnectAsync();
            TradingCore.ExchangeStorage.RemoveExchange(Exchange);
            await Exchange.DisposeAsync();
            PropBraroroLoginSession.Set(null);
            await Servers.DisposeAsync();
        }
    }

    private static Task<AuthorizeResult> SignInAsync(PropServersApp servers, string password)
    {
        Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, $"127.0.0.1:{servers.LoginPort}");
        try
        {
            return new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport(TimeSpan.FromSeconds(5))))
                .AuthorizeAsync("trader", password, PropBraroroLoginEnvironment.Primary);
        }
        finally { Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, null); }
    }

    /// <summary>Signs in and connects the prop exchange's user connection (trading, then market data and history).</summary>
    private static async Task<Session> ConnectAsync(PropServersOptions? options = null)
    {
        // The process's settings (the exchanges' symbol database is read on the market data's connect).
        await HeadlessSetup.SignInAsync();
        TestModeSetup.StartUserServices();
        var servers = PropServersApp.Start(options ?? new PropServersOptions());
        Assert.True((await SignInAsync(servers, "secret")).IsSuccess);
        var exchange = new PropBraroroExchange();
        TradingCore.ExchangeStorage.AddExchange(exchange);
        // The settings CreateEmpty would make, less its theme colour (the test has no theme).
        var connection = exchange.AddUserConnection(new PropUserConnectionSettings(Guid.NewGuid(), exchange.GetDefaultName(), 0, Colors.Teal, true, true, new ExchangeCredential("someApi", "someSecret")));
        var session = new Session(servers, exchange, connection);
        Assert.True(await connection.ConnectAsync());
        return session;
    }

    [AvaloniaFact]
    public async Task SignIn_RefusesAWrongPassword_ThenTradesOnTheStandInsBook()
    {
        await using (var refusing = PropServersApp.Start(new PropServersOptions()))
        {
            var refused = await SignInAsync(refusing, "wrong");
            Assert.Equal((false, "Invalid login or password"), (refused.IsSuccess, refused.ServerMessage));
            Assert.Null(PropBraroroLoginSession.Current);
        }

        await using var session = await ConnectAsync();
        // The snapshot: the account, its portfolio per board (the Accounts table's rows), the instruments, traded.
        var account = (PropBraroroExchangeAccount)session.Connection.Account;
        Assert.Equal("PROP-001", Assert.Single(account.GetAccounts()).Name);
        Assert.Equal(2, account.GetPortfolios().Count);
        var symbol = session.Symbol;
        Assert.Equal(TradeStatus.Trading, symbol.Status);

        // A buy limit far below the market rests; the cancel takes it off.
        var orders = session.Connection.GetUserConnection(SymbolType.Unified);
        var limit = new Order(Guid.NewGuid().ToString(), symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow) { Price = symbol.GetLongPrice(1m), Quantity = 2 };
        await orders.PlaceNewOrderAsync(limit, "test");
        Order Resting() => account.GetOrders().Single(o => o.ClientID == limit.ClientID);
        await ExchangeTestKit.WaitForAsync(() => account.GetOrders().Any(o => o.ClientID == limit.ClientID && o.Status == OrderStatus.Open), "the limit order does not rest");
        await orders.CancelOrderAsync(Resting(), "test");
        await ExchangeTestKit.WaitForAsync(() => account.GetOrders().All(o => o.ClientID != limit.ClientID || o.Status == OrderStatus.Cancelled), "the order is not cancelled");

        // A market buy fills at once: the fill opens a position of its size; a market sell of it closes
        // the position into one deal.
        await orders.PlaceNewOrderAsync(new Order(Guid.NewGuid().ToString(), symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 3 }, "test");
        await ExchangeTestKit.WaitForAsync(() => account.GetPosition(symbol)?.Quantity == 3, "the fill opens no position");
        await orders.PlaceNewOrderAsync(new Order(Guid.NewGuid().ToString(), symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = 3 }, "test");
        await ExchangeTestKit.WaitForAsync(() => account.GetPosition(symbol) is null, "the position does not close");
        // The deal is recorded as the server's deal comes, with its result: the lot (10 shares) valued,
        // as the portfolio (the Accounts table) realizes it.
        await ExchangeTestKit.WaitForAsync(() => account.GetDeals().Any(), "the closed position makes no deal");
        var deal = Assert.Single(account.GetDeals());
        Assert.Equal((symbol, OrderSide.Buy), (deal.Symbol, deal.Side));
        await ExchangeTestKit.WaitForAsync(() => account.GetPortfolios().Any(p => p.RealizedPnl == deal.Profit && p.RealizedPnl == (deal.ClosePrice - deal.OpenPrice) * 3 * 10),
            $"the deal's profit {deal.Profit} is not the server's");
    }

    /// <summary>
    /// A move is a cancel and a new order: an order the server no longer holds open (taken off
    /// before the move reached it) has its cancel refused, and no new order is placed beside it.
    /// </summary>
    [AvaloniaFact]
    public async Task Modify_WhoseCancelTheServerRefuses_PlacesNoNewOrder()
    {
        await using var session = await ConnectAsync();
        var account = (PropBraroroExchangeAccount)session.Connection.Account;
        var symbol = session.Symbol;
        var orders = session.Connection.GetUserConnection(SymbolType.Unified);
        var limit = new Order(Guid.NewGuid().ToString(), symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow) { Price = symbol.GetLongPrice(1m), Quantity = 2 };
        await orders.PlaceNewOrderAsync(limit, "test");
        await ExchangeTestKit.WaitForAsync(() => account.GetOrders().Any(o => o.ClientID == limit.ClientID && o.Status == OrderStatus.Open), "the limit order does not rest");
        var resting = account.GetOrders().Single(o => o.ClientID == limit.ClientID);
        var moved = resting.Clone(orders, false);
        moved.Price = symbol.GetLongPrice(2m);
        await orders.CancelOrderAsync(resting, "test");
        var placed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        orders.OnOrderPlaced += (_, e) => { if (e.ClientOrderID == moved.ClientID) placed.TrySetResult(true); };
        orders.OnOrderPlacedError += (_, ids) => { if (ids.ClientId == moved.ClientID) placed.TrySetResult(false); };

        await orders.ModifyOrdersAsync([moved], [resting], "test", Guid.NewGuid());

        Assert.False(await placed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// A position's profit (the Positions table's, the DOM's, the chart's) is the trading server's: its
    /// price steps times the step's value, so a Sberbank lot (10 shares) gains ten times its price move.
    /// </summary>
    [AvaloniaFact]
    public async Task Position_Profit_IsItsStepsTimesTheStepValue()
    {
        // The market stands still (the house does not step), so the book the profit is valued on stays.
        await using var session = await ConnectAsync(new PropServersOptions { Tick = TimeSpan.FromHours(1) });
        var (account, orders) = (session.Connection.Account, session.Connection.GetUserConnection(SymbolType.Unified));
        foreach (var (name, shares) in new[] { ("Sberbank", 10m), ("Si-12.26", 1m) })
        {
            var symbol = session.Exchange.SymbolStorage[name, SymbolType.Unified]!;
            Assert.True(await session.Exchange.MarketDataProvider[SymbolType.Unified].SubscribeToCombinedUpdateAsync(symbol, new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Tickers)));
            await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid > 0 && symbol.LastTicker is not null, "no book or quotes");
            await orders.PlaceNewOrderAsync(new Order(Guid.NewGuid().ToString(), symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 1 }, "test");
            await ExchangeTestKit.WaitForAsync(() => account.GetPosition(symbol) is { Quantity: 1 } p && p.GetAveragePrice(CalculateAveragePriceType.Dynamic) > 0, "the fill opens no position");
            var position = account.GetPosition(symbol)!;
            var move = symbol.GetRealPrice(symbol.OrderBook.BestBid - position.GetAveragePrice(CalculateAveragePriceType.Dynamic));
            Assert.NotEqual(0m, move);
            Assert.Equal(move * shares, position.GetUnrealizedProfit(CalculateAveragePriceType.Dynamic, ProfitDisplayType.Money));
        }
    }

    /// <summary>The DOM's SL/TP labels value a share position as the ruler and the strip do: 10 steps of a lot (step value 0.1) are 1.</summary>
    [AvaloniaFact]
    public async Task SlTpPnl_OfASharePosition_IsItsStepsTimesTheStepValue()
    {
        await using var session = await ConnectAsync(new PropServersOptions { Tick = TimeSpan.FromHours(1) });
        var (symbol, account) = (session.Symbol, session.Connection.Account);
        Assert.True(await session.Exchange.MarketDataProvider[SymbolType.Unified].SubscribeToCombinedUpdateAsync(symbol, new SubscriptionParams(SubscriptionType.Tickers)));
        await session.Connection.GetUserConnection(SymbolType.Unified).PlaceNewOrderAsync(new Order(Guid.NewGuid().ToString(), symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 2 }, "test");
        await ExchangeTestKit.WaitForAsync(() => symbol.LastTicker is not null && account.GetPosition(symbol) is { Quantity: 2 } p && p.GetAveragePrice(CalculateAveragePriceType.Dynamic) > 0, "no quotes or position");
        var position = account.GetPosition(symbol)!;
        long stop = position.GetAveragePrice(CalculateAveragePriceType.Dynamic) - symbol.GetLongPrice(10 * symbol.TickSize);
        Assert.True(SlTpPnl.TryCalculate(position, stop, CalculateAveragePriceType.Dynamic, out var money, out _));
        Assert.Equal(-2m, money);
    }

    /// <summary>AutoStop and AutoTake of an open position close its whole size: they rest on the server.</summary>
    [AvaloniaFact]
    public async Task AutoStopAndTake_OfAPosition_RestOnTheServer()
    {
        await using var session = await ConnectAsync();
        var (symbol, account) = (session.Symbol, session.Connection.Account);
        var orders = session.Connection.GetUserConnection(SymbolType.Unified);
        await orders.PlaceNewOrderAsync(new Order(Guid.NewGuid().ToString(), symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 2 }, "test");
        await ExchangeTestKit.WaitForAsync(() => account.GetPosition(symbol)?.Quantity == 2, "the fill opens no position");

        var handler = new PropBraroroStrategicOrderHandler((StrategicOrderHandler)TradingCore.TradingSystem.StrategicOrderHandler);
        AutoOrderParams Params(OrderType type) => new(symbol) { OrderType = type, Offset = 10, OffsetMode = AutoTakeStopMode.Ticks, ExchangeConnectionID = session.Connection.ID };
        foreach (var order in new[] { handler.CreateStopLoss(Params(OrderType.StopLoss)), handler.CreateTakeProfit(Params(OrderType.TakeProfit)) })
        {
            await orders.PlaceNewOrderAsync(order, "test");
            await ExchangeTestKit.WaitForAsync(() => account.GetOrders().Any(o => o.ClientID == order.ClientID && o.Status == OrderStatus.Open), $"the {order.Type} does not rest");
            Assert.Equal((OrderSide.Sell, 2m), (order.Side, order.Quantity));
        }
    }

    /// <summary>A DOM on a prop instrument saved with the layout is back on it at the next start, and trades: its stop rests on the server.</summary>
    [AvaloniaFact]
    public async Task Dom_SavedOnAPropInstrument_ComesBackOnIt()
    {
        await using var session = await ConnectAsync();
        using var context = new LayoutDBContext(Path.Combine(Directory.CreateTempSubdirectory("layout-").FullName, LayoutDBContext.DBFileName));
        var dom = new DomViewModel { Title = "DOM" };
        var restored = new DomViewModel { Title = "DOM" };
        try
        {
            dom.UpdateSymbol(new SelectedSymbolArgs(session.Connection, session.Symbol));
            dom.SaveToDB(context);
            // The next start's document, under the saved one's id (DockFactory.LoadFromDB).
            restored.Id = dom.Id;
            restored.LoadFromDB(context);
            Assert.Same(session.Symbol, restored.Symbol);
            // It trades on the connection: no preview mode, and a stop with the default settings (no
            // slippage) goes out as a stop market that the server takes (500 in money: one lot).
            Assert.False(restored.IsPreviewMode);
            Assert.True(await session.Exchange.MarketDataProvider[SymbolType.Unified].SubscribeToCombinedUpdateAsync(session.Symbol, new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades)));
            await ExchangeTestKit.WaitForAsync(() => session.Symbol.OrderBook.BestAsk > 0 && session.Symbol.LastTick is not null, "no book or trade");
            restored.UserSettings.VolumesConfig.ActiveVolumeIndex = 4;
            restored.BuyByStop();
            await ExchangeTestKit.WaitForAsync(() => session.Connection.Account.GetOrders().Any(o => o.Type == OrderType.StopMarket && o.Status is OrderStatus.Open or OrderStatus.Filled),
                "the DOM's stop is not on the server");
        }
        finally
        {
            dom.Dispose();
            restored.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task MarketData_ShowsTheStandInsMovingBookTradesAndQuotes()
    {
        await using var session = await ConnectAsync();
        var symbol = session.Symbol;
        var quotes = session.Exchange.MarketDataProvider[SymbolType.Unified];
        Assert.True(await quotes.SubscribeToCombinedUpdateAsync(symbol, new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades | SubscriptionType.Tickers)));

        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid > 0 && symbol.OrderBook.BestAsk > symbol.OrderBook.BestBid && symbol.LastTicker is not null && symbol.LastTick is not null,
            "no book, quotes or trade");
        var bid = symbol.OrderBook.BestBid;
        // The book walks and the deltas keep it in order; trades carry the time they were made.
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid, "the book does not move");
        Assert.True(symbol.OrderBook.BestAsk > symbol.OrderBook.BestBid);
        Assert.InRange(symbol.LastTick!.Value.TradeTime, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddSeconds(5));
        Assert.Equal(symbol.LastTicker!.Value.BestBid, symbol.GetRealPrice(symbol.OrderBook.BestBid));
    }

    /// <summary>The chart's bars (KlineStorage) come from the history server, at their UTC times.</summary>
    [AvaloniaFact]
    public async Task History_ChartBars_ComeFromTheHistoryServerAtTheirTimes()
    {
        await using var session = await ConnectAsync();
        await AssertBarsAsync(session.Symbol);
    }

    private static async Task AssertBarsAsync(Symbol symbol)
    {
        var now = DateTimeOffset.UtcNow;
        var klines = await symbol.Klines.GetKlines(KlineIntervalType.OneMinute, now.AddHours(-3).ToUnixTimeMilliseconds(), now.ToUnixTimeMilliseconds());

        Assert.True(klines.Length > 100, $"{klines.Length} bars");
        // The last bar is this minute's (the stand-in trades up to now), in UTC.
        Assert.InRange(klines[^1].StartTime, now.AddMinutes(-2).ToUnixTimeMilliseconds(), now.ToUnixTimeMilliseconds());
        Assert.All(klines, k => Assert.True(k.LowPrice <= k.OpenPrice && k.OpenPrice <= k.HighPrice && k.Volume > 0));
    }

    /// <summary>A history reply in several parts (one gzipped block cut in pieces) reads as the same bars.</summary>
    [AvaloniaFact]
    public async Task History_ReplyInSeveralParts_ReadsAsOneBlock()
    {
        await using var session = await ConnectAsync(new PropServersOptions { HistoryPartSize = 512 });
        await AssertBarsAsync(session.Symbol);
    }

    /// <summary>The prop DOM's cluster columns (last 4 h, 5 s frames) sit at the clusters' own times.</summary>
    [AvaloniaFact]
    public async Task Dom_PropClusters_SitAtTheirTimes()
    {
        await using var session = await ConnectAsync();
        ProgramCore.ConfigManager.General.Font = GeneralConfig.DefaultFont;
        var dom = new DomViewModel { Title = "DOM" };
        try
        {
            // The load the DOM runs for a prop symbol (LoadClustersHistoryAsync in Prop mode), in its current generation.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var generation = (long)typeof(DomViewModel).GetField("_clustersLoadGeneration", flags)!.GetValue(dom)!;
            await (Task)typeof(DomViewModel).GetMethod("LoadPropBraroroClustersHistoryAsync", flags)!
                .Invoke(dom, [session.Symbol, generation, TestContext.Current.CancellationToken])!;

            var chunks = ((ClusterSourceChunk?[])typeof(AllClusters).GetField("_chunks", flags)!.GetValue(dom.ClustersElements)!).OfType<ClusterSourceChunk>().ToList();
            Assert.NotEmpty(chunks);
            Assert.InRange(chunks.Max(c => c.Time), DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow);
            Assert.True(chunks.Min(c => c.Time) >= DateTime.UtcNow - AllClusters.HistoryWindow - TimeSpan.FromMinutes(1));
        }
        finally { dom.Dispose(); }
    }
}
