using System.Net;
using System.Security.Cryptography;
using System.Text;
using Braroro.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges;

/// <summary>
/// Shared pieces of the connector tests: the exchanges registered as the program registers them
/// (signature services read their referer from there), an HTTP handler that answers one canned
/// reply and keeps the request it got, and the exchange-side HMAC the signatures are checked with.
/// </summary>
internal static class ExchangeTestKit
{
    /// <summary>
    /// A connected stand-in exchange's symbol as a DOM takes it and trades it: its book is ready and
    /// moves, a limit buy far under the market rests, is moved and is cancelled, another is cancelled by cancel-all, a market buy fills into a
    /// position of its size; the connection and the market data are then left disconnected, as the
    /// exchange's other tests expect them.
    /// </summary>
    internal static async Task BookMovesAndOrdersTradeAsync(IExchange exchange, IExchangeUserConnection connection, IExchangeUserConnectionByType account, Symbol symbol)
    {
        await BookMovesAsync(exchange, symbol);
        var resting = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow)
        {
            Price = symbol.GetLongPrice(50_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC,
        };
        // A move by cancel and new order keeps the client id, so the account holds the cancelled order beside the new one: the live one is taken.
        Order? Own(Order order) => connection.Account.GetOrders().Where(o => o.ClientID == order.ClientID).MinBy(o => o.Status == OrderStatus.Cancelled);
        await account.PlaceNewOrderAsync(resting, "test");
        await WaitForAsync(() => Own(resting)?.Status == OrderStatus.Open, "not open");
        // Moved as a DOM drag moves it: a copy at the new price, with the order it changes.
        var moved = Own(resting)!.Clone(account, false);
        moved.Price = symbol.GetLongPrice(49_999m);
        await account.ModifyOrdersAsync([moved], [Own(resting)!], "test", Guid.NewGuid());
        // (an exchange that moves by a new order gives the copy the new order's id)
        await WaitForAsync(() => Own(moved) is { Status: OrderStatus.Open } o && o.Price == moved.Price, "not moved");
        await account.CancelOrderAsync(Own(moved)!, "test");
        await WaitForAsync(() => Own(moved) is null or { Status: OrderStatus.Cancelled }, "not cancelled");
        var second = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow) { Price = resting.Price, Quantity = 0.01m, TimeInForce = TimeInForce.GTC };
        await account.PlaceNewOrderAsync(second, "test");
        await WaitForAsync(() => Own(second)?.Status == OrderStatus.Open, "second not open");
        await account.CancelAllOrdersAsync(symbol, "test");
        await WaitForAsync(() => Own(second) is null or { Status: OrderStatus.Cancelled }, "not cancelled by cancel-all");

        await account.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.02m }, "test");
        await WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == symbol.GetLongQuantity(0.02m), "no position");

        await RemoveConnectionAsync(connection);
        await exchange.DisconnectMarketDataAsync();
    }

    /// <summary>
    /// A DOM's AutoStop on a futures position, on a stand-in exchange's dialect: a stop that closes the position rests (not
    /// filled at once), a connection made after it lists it, cancel-all cancels it; placed again a few ticks under the best bid, it
    /// fires once sales push the price to it and closes the position. The connections and the market data are then left disconnected.
    /// (stopQuantity: for a connector whose DOM stop carries the position's size rather than closing all of it)
    /// </summary>
    internal static async Task PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType exchangeType, Func<string, IUserConnectionSettings> settingsFactory,
        string symbolName = "BTCUSDT", SymbolType accountType = SymbolType.Future, decimal stopQuantity = 0)
    {
        var exchange = await StandInAsync(exchangeType);
        var connection = exchange.AddUserConnection(settingsFactory("stop"));
        var listing = exchange.AddUserConnection(settingsFactory("listing"));
        try
        {
            Assert.True(await connection.ConnectAsync());
            await WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "not connected");
            var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == symbolName);
            var account = connection.GetUserConnection(accountType)!;
            await BookMovesAsync(exchange, symbol);
            long? Held() => connection.Account.GetPosition(symbol)?.Quantity;
            // Bought in two halves (the house refills the asks between them), on a position that another test may have left.
            foreach (var _ in new[] { 1, 2 })
            {
                await account.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 5m }, "test");
                await Task.Delay(500);
            }

            await WaitForAsync(() => Held() >= symbol.GetLongQuantity(10m), "no position");
            // (a stop that the DOM's strategic orders did not place may be listed as a stop market)
            Order? Stop(IExchangeUserConnection c) => c.Account.GetOrders().FirstOrDefault(o => o.Symbol == symbol && o.Type is OrderType.StopLoss or OrderType.StopMarket && o.Status == OrderStatus.Open);
            Task PlaceStopAsync(decimal price) => account.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.StopLoss, OrderSide.Sell, DateTime.UtcNow)
            {
                StopPrice = symbol.GetLongPrice(price), IsPositionClose = true, TimeInForce = TimeInForce.GTC, Quantity = stopQuantity,
            }, "test");

            await PlaceStopAsync(50_000m);
            await WaitForAsync(() => Stop(connection)?.StopPrice == symbol.GetLongPrice(50_000m), "the stop does not rest");
            Assert.True(await listing.ConnectAsync());
            await WaitForAsync(() => Stop(listing)?.StopPrice == symbol.GetLongPrice(50_000m), "the stop is not listed");
            await account.CancelAllOrdersAsync(symbol, "test");
            await WaitForAsync(() => Stop(connection) is null, "the stop is not cancelled by cancel-all");

            // A sale of 9 sweeps the bids well under the stop (the house's first nine levels hold less), keeping the position long;
            // should the house have moved up meanwhile, small sales follow, each once the last one's fill is seen.
            // (under the last trade too: the house's quotes may have moved up since, and a stop the last price reached is refused)
            await PlaceStopAsync(symbol.GetRealPrice(Math.Min(symbol.OrderBook.BestBid, symbol.LastTick?.Price ?? long.MaxValue)) - 6 * symbol.TickSize);
            await WaitForAsync(() => Stop(connection) is not null, "the near stop does not rest");
            for (var sold = 0; sold < 5 && Held() > 0; sold++)
            {
                await account.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = sold == 0 ? 9m : 0.2m }, "test");
                for (var end = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < end && Held() > 0;)
                    await Task.Delay(50);
            }

            await WaitForAsync(() => Held() is null or 0, "the stop does not close the position");
            await WaitForAsync(() => Stop(connection) is null, "the stop stays open");
        }
        finally
        {
            await RemoveConnectionAsync(connection);
            await RemoveConnectionAsync(listing);
            await exchange.DisconnectMarketDataAsync();
        }
    }

    /// <summary>A DOM's subscription to the symbol: its book gets ready, with its best bid under its best ask, and then moves.</summary>
    internal static async Task BookMovesAsync(IExchange exchange, Symbol symbol)
    {
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        await WaitForAsync(() => symbol.OrderBook.IsReady, $"no {symbol.Name} book");
        var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
        Assert.True(bid < ask);
        await WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask, $"{symbol.Name} book still");
    }

    /// <summary>Starts the stand-in exchange and switches the exchange's spot, futures and market data on.</summary>
    internal static async Task<IExchange> StandInAsync(ExchangeType exchangeType)
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[exchangeType];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        return exchange;
    }

    /// <summary>
    /// The stand-in's spot symbol, listed by Binance's market data with spot on. Market data that another test left
    /// connected without it (its spot off or not listing it: a connect then returns at once) is connected again.
    /// </summary>
    internal static async Task<Symbol> StandInSpotAsync(string name)
    {
        var exchange = await StandInAsync(ExchangeType.Binance);
        bool Listed() => exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Any(s => s.Name == name);
        if (!Listed())
        {
            await exchange.DisconnectMarketDataAsync();
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        }
        await WaitForAsync(Listed, $"no spot {name}");
        return exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == name);
    }

    /// <summary>
    /// Connects the exchange to the stand-in as its settings page does: a connection with the wrong credential is refused,
    /// one with the right credential connects (spot too, which may follow futures), with the exchange's symbols loaded.
    /// </summary>
    internal static async Task<(IExchange Exchange, IExchangeUserConnection Connection)> ConnectStandInAsync(ExchangeType exchangeType,
        Func<string, ExchangeCredential, IUserConnectionSettings> settingsFactory, ExchangeCredential wrong, ExchangeCredential right)
    {
        var exchange = await StandInAsync(exchangeType);
        var refused = exchange.AddUserConnection(settingsFactory("wrong", wrong));
        Assert.False(await refused.ConnectAsync());
        await RemoveConnectionAsync(refused);
        var connection = exchange.AddUserConnection(settingsFactory("stand-in", right));
        Assert.True(await connection.ConnectAsync());
        await WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "not connected");
        return (exchange, connection);
    }

    /// <summary>
    /// Takes a test's connection off again as the connections page removes one
    /// (ConnectionSettingsViewModel.RemoveSelectedConnection): later tests find their exchange's accounts as before it.
    /// </summary>
    internal static async Task RemoveConnectionAsync(IExchangeUserConnection connection)
    {
        await connection.DisconnectAsync();
        TradingCore.ExchangeStorage[connection.Type].UserConnections.Remove(connection.ID);
        TradingCore.ExchangeUserConnectionStorage.Remove(connection.ID);
    }

    /// <summary>Polls the condition until it holds, failing with the message after the given seconds.</summary>
    internal static async Task WaitForAsync(Func<bool> condition, string message = "timed out", int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, message);
    }

    private static readonly Lock Gate = new();

    /// <summary>Runs TradingCore's start (AddInitialExchanges) once, in the crypto product; needs the UI thread's platform.</summary>
    public static void EnsureExchanges()
    {
        lock (Gate)
        {
            if (!ProductContext.IsInitialized)
                ProductContext.InitializeForTests(ProductCatalog.GetProfile(ProductCatalog.CryptoProductId));
            // The test mode (TestModeSetup) keeps TradingCore's static constructor from starting it.
            if (TradingCore.ExchangeStorage.Count == 0)
                TradingCore.Initialize();
        }
    }

    /// <summary>Registers a trading symbol with the exchange as its symbol list would, and returns it.</summary>
    public static Symbol AddSymbol(ExchangeType exchangeType, string name, SymbolType type, decimal tickSize, decimal stepSize)
    {
        EnsureExchanges();
        // The storage tells SymbolsManager of it, which keeps to the clock of the user's services.
        TradeApp.Tests.TradingSystem.TestModeSetup.StartUserServices();
        // Trading when registered: a symbol about to trade, added to a connected market data, has its listing watched.
        var symbol = new Symbol(name, exchangeType, type) { TickSize = tickSize, StepSize = stepSize, Status = TradeStatus.Trading };
        symbol.Initialize(TradingCore.ExchangeStorage[exchangeType].MarketDataProvider);
        TradingCore.ExchangeStorage[exchangeType].SymbolStorage.AddRange([symbol], type, SymbolsStorageInsertMode.AddSingle);
        return symbol;
    }

    public static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    public static string HmacHex(string secret, string text) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));

    public static string HmacBase64(string secret, string text) => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));

    public static string Header(HttpRequestMessage request, string name) => string.Join(",", request.Headers.GetValues(name));
}

/// <summary>Answers every request with one status and body; keeps the last request and its body text.</summary>
internal sealed class CannedReplyHandler(HttpStatusCode status, string body) : HttpMessageHandler
{
    public HttpRequestMessage? Request { get; private set; }

    public string? RequestBody { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        RequestBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

/// <summary>Runs an order book's own processing loop and waits (at most a second) for what it should reach.</summary>
internal static class BookDriver
{
    public static async Task<bool> PushAsync(TradeApp.TradingSystem.Exchanges.OrderBook book, Func<bool> reached, params TradeApp.Models.TradingSystem.OrderBookUpdate[] updates)
    {
        book.StartProcess();
        foreach (var update in updates)
            book.Update(update);
        for (var waited = 0; waited < 1000 && !reached(); waited += 10)
            await Task.Delay(10);
        return reached();
    }
}
