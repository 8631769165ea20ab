using System.Globalization;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// A DOM (job 6) opened on the stand-in exchange's symbol, as the menu's DOM (DockFactory) makes it
/// and the symbol selector hands it the symbol: it shows the stand-in's order book.
/// </summary>
public sealed class DomStandInTests
{
    [AvaloniaFact]
    public async Task Dom_ShowsTheStandInExchangesOrderBook()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "ETHUSDT");

        // The DOM's font as the account's settings load it when none is stored (ConfigManager.LoadFromDB).
        ProgramCore.ConfigManager.General.Font = GeneralConfig.DefaultFont;
        var dom = new DomViewModel { Title = "DOM", CanFloat = false, HasOwnCloseButton = true };
        dom.UpdateSymbol(new SelectedSymbolArgs(null!, symbol));
        for (var end = DateTime.UtcNow.AddSeconds(15); !(dom.BestBid > 0 && dom.BestAsk > dom.BestBid); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, $"the DOM shows no book: {dom.BestBid} {dom.BestAsk}");
        TestContext.Current.SendDiagnosticMessage($"dom {dom.BestBid} {dom.BestAsk} book {symbol.OrderBook.BestBid} {symbol.OrderBook.BestAsk}");
        dom.Dispose();
    }
}
