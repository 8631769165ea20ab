using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.Exchanges;

/// <summary>
/// The market data of the exchanges offered only in the market-data filters (BingX, UpBit, Coinbase,
/// Kraken), as the program connects it once ticked there, pointed by TRADEAPP_&lt;EXCHANGE&gt;_ENDPOINT
/// at the stand-in exchange's dialects: each market's symbols load and a DOM's book is ready and moves.
/// </summary>
public sealed class MarketDataStandInTests
{
    [AvaloniaFact]
    public Task BingX_SpotAndSwapBooksMove() => BooksMoveAsync(ExchangeType.BingX, (SymbolType.Spot, "BTC-USDT"), (SymbolType.Future, "ETH-USDT"));

    [AvaloniaFact]
    public Task UpBit_KrwBookMoves() => BooksMoveAsync(ExchangeType.UpBit, (SymbolType.Spot, "KRW-BTC"));

    [AvaloniaFact]
    public Task Coinbase_SpotBookMoves() => BooksMoveAsync(ExchangeType.Coinbase, (SymbolType.Spot, "ETH-USDT"));

    [AvaloniaFact]
    public Task Kraken_SpotAndFuturesBooksMove() => BooksMoveAsync(ExchangeType.Kraken, (SymbolType.Spot, "XBTUSDT"), (SymbolType.Future, "PF_ETHUSD"));

    /// <summary>A DOM on Kraken spot shows the book (its updates came without an id, and a DOM takes such an update for no data).</summary>
    [AvaloniaFact]
    public Task Kraken_SpotDom_ShowsTheBook() => WithMarketDataAsync(ExchangeType.Kraken, async exchange =>
    {
        ProgramCore.ConfigManager.General.Font = GeneralConfig.DefaultFont;
        var dom = new DomViewModel { Title = "DOM", CanFloat = false, HasOwnCloseButton = true };
        var window = new Window { Width = 800, Height = 600, Content = new DocumentViewLocator().Build(dom), DataContext = dom };
        window.Show();
        dom.UpdateSymbol(new SelectedSymbolArgs(null!, exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "XBTUSDT")));
        await ExchangeTestKit.WaitForAsync(() => dom.IsOrderbookStarted && dom.BestBid > 0 && dom.BestAsk > dom.BestBid, "the DOM shows no order book");
        window.Close();
        dom.Dispose();
    });

    /// <summary>BingX swap trades pushed on the socket take the side the exchange's trade history gives the same trades.</summary>
    [AvaloniaFact]
    public Task BingX_SwapSocketTrades_TakeTheirHistorysSide() => WithMarketDataAsync(ExchangeType.BingX, async exchange =>
    {
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTC-USDT");
        var since = DateTime.UtcNow;
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        var live = new HashSet<Tick>();
        await ExchangeTestKit.WaitForAsync(() => symbol.LastTick is { } tick && tick.TradeTime > since && live.Add(tick) && live.Select(t => t.OrderSide).Distinct().Count() == 2, "no live trades of both sides");
        var history = (await symbol.Owner.RequestTicks(symbol, null))!;
        foreach (var tick in live)
            Assert.Contains(history, h => h.TradeTime == tick.TradeTime && h.Price == tick.Price && h.Quantity == tick.Quantity && h.OrderSide == tick.OrderSide);
    });

    /// <summary>A swap symbol about to trade is listed by the first trades its listing socket gets (BingX pushes them as a list).</summary>
    [AvaloniaFact]
    public Task BingX_SwapAboutToTrade_IsListedByItsFirstTrades() => WithMarketDataAsync(ExchangeType.BingX, async exchange =>
    {
        var symbol = AboutToTrade(exchange, SymbolType.Future, "ETH-USDT");
        await ExchangeTestKit.WaitForAsync(() => symbol.Status == TradeStatus.Trading, "still about to trade");
    });

    /// <summary>Kraken spot's listing socket takes its subscription's reply for no trade (it logged a bad message for it).</summary>
    [AvaloniaFact]
    public async Task Kraken_SpotAboutToTrade_IsListedWithoutABadMessage()
    {
        var caught = new Caught();
        var previous = Log.Logger;
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(caught).CreateLogger();
        try
        {
            await WithMarketDataAsync(ExchangeType.Kraken, async exchange =>
            {
                var symbol = AboutToTrade(exchange, SymbolType.Spot, "XBTUSDT");
                await ExchangeTestKit.WaitForAsync(() => symbol.Status == TradeStatus.Trading, "still about to trade");
            });
        }
        finally
        {
            Log.Logger = previous;
        }
        Assert.DoesNotContain(caught.Events, e => e.Exception?.StackTrace?.Contains("ProcessListing", StringComparison.Ordinal) == true);
    }

    /// <summary>Marks a stored symbol about to trade as the storage takes it (its listing socket subscribes); returns the stored one.</summary>
    private static Symbol AboutToTrade(IExchange exchange, SymbolType type, string name)
    {
        var symbol = exchange.SymbolStorage.GetSymbols(type).Single(s => s.Name == name);
        var pending = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
        symbol.Map(pending);
        pending.Initialize(exchange.MarketDataProvider[type]);
        pending.Status = TradeStatus.PreTrading;
        exchange.SymbolStorage.AddRange([pending], type, SymbolsStorageInsertMode.Modify);
        Assert.Equal(TradeStatus.PreTrading, symbol.Status);
        return symbol;
    }

    private sealed class Caught : ILogEventSink
    {
        public ConcurrentQueue<LogEvent> Events { get; } = new();
        public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
    }

    private static Task BooksMoveAsync(ExchangeType type, params (SymbolType Type, string Name)[] symbols) => WithMarketDataAsync(type, async exchange =>
    {
        foreach (var (symbolType, name) in symbols)
        {
            await ExchangeTestKit.BookMovesAsync(exchange, exchange.SymbolStorage.GetSymbols(symbolType).Single(s => s.Name == name));
        }
    });

    private static async Task WithMarketDataAsync(ExchangeType type, Func<IExchange, Task> run)
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[type];
        exchange.MarketDataProvider.IsUserEnabled = true;
        try
        {
            Assert.True(await exchange.ConnectMarketDataAsync(null!).WaitAsync(TimeSpan.FromSeconds(20)));
            await run(exchange);
        }
        finally
        {
            // Disconnected again, as the other stand-in tests expect the shared cores.
            await exchange.DisconnectMarketDataAsync();
            exchange.MarketDataProvider.IsUserEnabled = false;
        }
    }
}
