using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braroro.Enums;
using TradeApp.Controls.MainWindow;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Windows;

/// <summary>
/// Cancel all orders (job 12) from the main window's header: its button shows while orders are open and
/// sends MainWindowViewModel's cancel-all to the trading system, which hands it to every exchange account.
/// </summary>
public sealed class CancelAllOrdersTests
{
    private sealed class Dom : IBusSender;

    [AvaloniaFact]
    public async Task The_headers_cancel_all_button_cancels_an_open_order_at_the_exchange()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == "BTCUSDT"))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "cancel-all", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var host = (Window)window.Host!;
        host.Show();
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        var order = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow)
        {
            Price = symbol.GetLongPrice(40_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC, ExchangeConnectionID = connection.ID,
        };
        // Placed as the DOM places it: through the trading system, which counts it for the header.
        ProgramCore.BusService.SendMessage(new Dom(), TradingCore.TradingSystem, new InputPlaceOrder(order));
        Order? Own() => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == order.ClientID);

        var button = await HeadlessSetup.UntilAsync(() => host.GetVisualDescendants().OfType<HeaderPanel>().Single()
            .GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "CancelAllOrdersButton" && b.IsEffectivelyVisible));
        // The placement reaches the exchange after the message: the order rests once it confirms.
        await Exchanges.ExchangeTestKit.WaitForAsync(() => Own()?.Status == OrderStatus.Open, "not open");

        HeadlessSetup.Click(button);
        await HeadlessSetup.UntilAsync(() => Own() is null or { Status: OrderStatus.Cancelled } ? button : null);
        // The exchange's confirmation takes it out of the orders the header counts (other tests' may stay).
        await HeadlessSetup.UntilAsync(() => TradingCore.TradingSystem.GetOrders(connection, symbol).Any(o => o.ClientID == order.ClientID) ? null : button);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
        await Exchanges.ExchangeTestKit.RemoveConnectionAsync(connection);
    }
}
