using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core.Docking;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.Tests.Windows;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// Quotes (job 9): a symbol of the stand-in exchange chosen in the watchlist's symbol selector, by
/// its search text and Enter, becomes a row of the watchlist's table.
/// </summary>
public sealed class WatchlistTests
{
    [AvaloniaFact]
    public async Task SymbolChosenInTheSelector_BecomesARowOfTheWatchlist()
    {
        await HeadlessSetup.SignInAsync();
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        // Connected once a process (as the Binance connector tests do).
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "ETHUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));

        // The watchlist's view as the dock builds it, and its selector as its header panel opens it.
        var watchlist = new WatchlistViewModel();
        var window = new Window { Width = 800, Height = 600, Content = new DocumentViewLocator().Build(watchlist), DataContext = watchlist };
        window.Show();
        var selector = new SymbolsSelectorControl { DataContext = watchlist.SymbolsSelectorViewModel };
        watchlist.SymbolsSelectorViewModel.UpdateOwner(selector);
        var popup = new Window { Content = selector };
        popup.Show();
        selector.OnOpen();
        watchlist.SymbolsSelectorViewModel.TitleFilter = "ETHUSDT";
        Dispatcher.UIThread.RunJobs();
        popup.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        // The selector's first ETH/USDT, of whichever connected exchange (some name it ETH_USDT).
        Assert.Equal("ETHUSDT", Assert.Single(watchlist.Watchlist).Symbol.Name.Replace("_", ""));
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<DataGridRow>());
        popup.Close();
        window.Close();
        watchlist.Dispose();
    }

    /// <summary>A click on the selector's row that is already highlighted (the best hit) takes it too.</summary>
    [AvaloniaFact]
    public async Task AClickOnTheHighlightedRow_BecomesARowOfTheWatchlist()
    {
        await HeadlessSetup.SignInAsync();
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "ETHUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));

        var watchlist = new WatchlistViewModel();
        var selector = new SymbolsSelectorControl { DataContext = watchlist.SymbolsSelectorViewModel };
        watchlist.SymbolsSelectorViewModel.UpdateOwner(selector);
        var popup = new Window { Width = 400, Height = 500, Content = selector };
        popup.Show();
        selector.OnOpen();
        watchlist.SymbolsSelectorViewModel.TitleFilter = "ETHUSDT";
        Dispatcher.UIThread.RunJobs();
        var row = popup.GetVisualDescendants().OfType<ListBoxItem>().Single(x => x.IsSelected);
        var point = row.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), popup)!.Value;
        popup.MouseDown(point, MouseButton.Left);
        popup.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        // The selector's first ETH/USDT, of whichever connected exchange (some name it ETH_USDT).
        Assert.Equal("ETHUSDT", Assert.Single(watchlist.Watchlist).Symbol.Name.Replace("_", ""));
        popup.Close();
        watchlist.Dispose();
    }

    /// <summary>The selector's first opening, with no quote filter saved yet, filters on USDT.</summary>
    [AvaloniaFact]
    public async Task TheSelectorsFirstOpening_FiltersOnUsdt()
    {
        await HeadlessSetup.SignInAsync();
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "ETHUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var general = TradeApp.Core.ProgramCore.ConfigManager.General;
        var saved = general.SymbolsSelectorQuotesFilter;
        general.SymbolsSelectorQuotesFilter = [];

        var watchlist = new WatchlistViewModel();
        var selector = new SymbolsSelectorControl { DataContext = watchlist.SymbolsSelectorViewModel };
        watchlist.SymbolsSelectorViewModel.UpdateOwner(selector);
        var popup = new Window { Content = selector };
        popup.Show();
        try
        {
            selector.OnOpen();
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("USDT", Assert.Single(general.SymbolsSelectorQuotesFilter));
        }
        finally
        {
            popup.Close();
            watchlist.Dispose();
            general.SymbolsSelectorQuotesFilter = saved;
        }
    }
}
