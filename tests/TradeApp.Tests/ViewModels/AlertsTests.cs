using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Tests.Exchanges;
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
        var symbol = ExchangeTestKit.AddSymbol(ExchangeType.Bybit, "ALERTUSDT", SymbolType.Future, 0.1m, 0.001m);
        var level = new PriceLevel(Guid.NewGuid(), symbol.Name, ExchangeType.Bybit, SymbolType.Future, PriceLevelType.Signal, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, false, false, 1, DashStyle.Solid);
        symbol.PriceLevels.Add(level);
        var alerts = new AlertsWindowViewModel();
        Dispatcher.UIThread.RunJobs();
        Assert.True(alerts.ActiveAlertsViewModel.HasRecords, "the level is not listed among the active alerts");
        Assert.False(alerts.ExecutedAlertsViewModel.HasRecords);

        Assert.True(level.TryActivate(DateTime.UtcNow));
        TradingCore.ExchangeStorage.RaisePriceLevelAlerted(symbol, level);
        Dispatcher.UIThread.RunJobs();
        Assert.True(alerts.ExecutedAlertsViewModel.HasRecords, "the fired level is not listed among the triggered alerts");
        alerts.Dispose();
    }
}
