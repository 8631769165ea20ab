using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Indicators;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// Stop-loss and take-profit from the DOM (job 6): with S held, a click on a row sets one for the
/// position, which the terminal holds (AppStopLoss, AppTakeProfit) until a trade reaches its price.
/// </summary>
public sealed class DomStrategicOrdersTests
{
    /// <summary>
    /// For a long position, an S-click four rows under the bid is its stop-loss, and it rests: it
    /// does not close the position while the price stays over it.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_SClickUnderALongsPrice_SetsAStopLossThatRests()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        var connection = exchange.AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetAsset("USDT", AssetType.Future) is not null, "the account shows no balance");
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(connection);
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        var before = connection.Account.GetPosition(symbol)?.Quantity ?? 0;
        var bought = before + symbol.GetLongQuantity(0.001m);
        try
        {
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m }, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == bought, "the buy opened no long");
            await DomStandInTests.LayOutAsync(dom);
            var domView = dom.OwnerWindow;
            var row = new Point(domView.QuotesArea.Rect.Left + 10, dom.PriceToY(dom.BestBid - 4 * dom.RenderScalePrice));
            window.MouseMove(row, RawInputModifiers.None);
            domView.BeforeRender(false, false);
            DomViewModel.TradingIndicator = IndicatorState.SlTp;
            window.MouseDown(row, MouseButton.Left, RawInputModifiers.None);
            window.MouseUp(row, MouseButton.Left, RawInputModifiers.None);
            DomViewModel.TradingIndicator = IndicatorState.None;

            var handler = TradingCore.TradingSystem.StrategicOrderHandler;
            await ExchangeTestKit.WaitForAsync(() => handler.GetAppSideOrders(connection, symbol).Count > 0, "the S-click set no order");
            var stop = Assert.Single(handler.GetAppSideOrders(connection, symbol));
            Assert.Equal((OrderType.AppStopLoss, OrderSide.Sell), (stop.Type, stop.Side));
            // The stand-in's trades stay near the bid meanwhile: the stop rests and the long stays open,
            // past the connection's next account snapshot, in which the position has not changed.
            ProgramCore.BusService.SendMessage((IBusSender)futures, TradingCore.TradingSystem, connection.Account);
            await Task.Delay(1000);
            Assert.Same(stop, Assert.Single(handler.GetAppSideOrders(connection, symbol)));
            Assert.Equal(bought, connection.Account.GetPosition(symbol)?.Quantity);
        }
        finally
        {
            DomViewModel.TradingIndicator = IndicatorState.None;
            TradingCore.TradingSystem.StrategicOrderHandler.CancelAppSideOrders(connection, symbol);
            // The account is left as it was found (the stand-in's account serves every test).
            var left = (connection.Account.GetPosition(symbol)?.Quantity ?? 0) - before;
            if (left != 0)
            {
                await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, left > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.UtcNow)
                    { Quantity = symbol.GetRealQuantity(Math.Abs(left)) }, "test");
                await ExchangeTestKit.WaitForAsync(() => (connection.Account.GetPosition(symbol)?.Quantity ?? 0) == before, "the long was not closed");
            }
            window.Close();
            dom.Dispose();
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    /// <summary>
    /// The held stop-loss of a long, pressed on its mark in a DOM of the workspace, dragged four rows
    /// down and released there (the release is the main window's): the terminal holds one stop-loss,
    /// at the row it was released on.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_HeldStopLossDraggedToAnotherRow_IsHeldThereAlone()
    {
        await StandInExchange.StartAsync();
        var connection = TradingCore.ExchangeStorage[ExchangeType.Binance].AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "stand-in", 0,
            default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetAsset("USDT", AssetType.Future) is not null, "the account shows no balance");
        var start = ProgramCore.DockingManager.CreateStartWindow()!;
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(connection,
            (DomViewModel)ProgramCore.DockingManager.GetFactory().CreateWindowDocument<DomViewModel>(start)!);
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        var handler = TradingCore.TradingSystem.StrategicOrderHandler;
        var before = connection.Account.GetPosition(symbol)?.Quantity ?? 0;
        try
        {
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m }, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity > before, "the buy opened no long");
            await DomStandInTests.LayOutAsync(dom);
            var domView = dom.OwnerWindow;
            Point At(double x, long price) => domView.TranslatePoint(new Point(x, dom.PriceToY(price)), window)!.Value;
            var row = At(domView.QuotesArea.Rect.Left + 10, dom.BestBid - 10 * dom.RenderScalePrice);
            window.MouseMove(row, RawInputModifiers.None);
            domView.BeforeRender(false, false);
            DomViewModel.TradingIndicator = IndicatorState.SlTp;
            window.MouseDown(row, MouseButton.Left, RawInputModifiers.None);
            window.MouseUp(row, MouseButton.Left, RawInputModifiers.None);
            DomViewModel.TradingIndicator = IndicatorState.None;
            await ExchangeTestKit.WaitForAsync(() => handler.GetAppSideOrders(connection, symbol).Count > 0, "the S-click set no order");
            var stop = Assert.Single(handler.GetAppSideOrders(connection, symbol));

            // Its mark is the quantity at the book's right edge, on its row; pressed there, dragged
            // four rows down and released.
            domView.BeforeRender(true, true);
            var edge = domView.RootArea.Rect.Right - 5;
            var to = stop.StopPrice!.Value - 4 * dom.RenderScalePrice;
            window.MouseMove(At(edge, stop.StopPrice.Value), RawInputModifiers.None);
            window.MouseDown(At(edge, stop.StopPrice.Value), MouseButton.Left, RawInputModifiers.None);
            window.MouseMove(At(edge, to), RawInputModifiers.None);
            window.MouseUp(At(edge, to), MouseButton.Left, RawInputModifiers.None);

            await ExchangeTestKit.WaitForAsync(() => handler.GetAppSideOrders(connection, symbol) is [{ Type: OrderType.AppStopLoss } moved] && moved.StopPrice == to,
                "the dragged stop-loss is not held alone at its new row");
        }
        finally
        {
            DomViewModel.TradingIndicator = IndicatorState.None;
            handler.CancelAppSideOrders(connection, symbol);
            var left = (connection.Account.GetPosition(symbol)?.Quantity ?? 0) - before;
            if (left != 0)
                await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, left > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.UtcNow)
                    { Quantity = symbol.GetRealQuantity(Math.Abs(left)) }, "test");
            window.Close();
            dom.Dispose();
            ProgramCore.DockingManager.GetFactory().RemoveWindow(start);
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }
}
