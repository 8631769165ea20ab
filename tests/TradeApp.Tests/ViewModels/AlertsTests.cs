using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.Tests.Windows;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Tables.Notifications;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// Price alerts table (job 13): a symbol's signal level is listed among the active alerts, and once
/// it fires (as the trading system reports it through ExchangeStorage) among the triggered ones.
/// </summary>
public sealed class AlertsTests
{
    [AvaloniaFact]
    public async Task ASignalLevel_IsListedActive_AndOnceFired_Triggered()
    {
        await HeadlessSetup.SignInAsync();
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Any(s => s.Name == "ETHUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "ETHUSDT");
        var level = new PriceLevel(Guid.NewGuid(), symbol.Name, ExchangeType.Binance, SymbolType.Spot, PriceLevelType.Signal, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, false, false, symbol.TickSizeCount, DashStyle.Solid);
        symbol.PriceLevels.Add(level);
        var alerts = new AlertsWindowViewModel();
        Dispatcher.UIThread.RunJobs();
        Assert.True(alerts.ActiveAlertsViewModel.HasRecords, "the level is not listed among the active alerts");
        Assert.False(alerts.ExecutedAlertsViewModel.HasRecords);

        Assert.True(level.TryActivate(DateTime.UtcNow));
        TradingCore.ExchangeStorage.RaisePriceLevelAlerted(symbol, level);
        Dispatcher.UIThread.RunJobs();
        Assert.True(alerts.ExecutedAlertsViewModel.HasRecords, "the fired level is not listed among the triggered alerts");
        symbol.PriceLevels.Remove([level]);
        alerts.Dispose();
    }
}
