using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Tests.Exchanges;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Trading;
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
        var connection = await DomStandInTests.ConnectAsync();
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
            await RestorePositionAsync(connection, symbol, before);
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
        var connection = await DomStandInTests.ConnectAsync();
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
            await RestorePositionAsync(connection, symbol, before);
            window.Close();
            dom.Dispose();
            ProgramCore.DockingManager.GetFactory().RemoveWindow(start);
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    /// <summary>
    /// An exchange-side stop-loss for the whole position (Binance futures closePosition, no quantity)
    /// has no quantity at the book's edge, only its SL label in the deals area: pressed there, dragged
    /// four rows down and released, the stand-in keeps one stop, at the row it was released on.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_ClosePositionStopLossLabelDraggedInTheDeals_MovesTheStop()
    {
        var connection = await DomStandInTests.ConnectAsync();
        var start = ProgramCore.DockingManager.CreateStartWindow()!;
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(connection,
            (DomViewModel)ProgramCore.DockingManager.GetFactory().CreateWindowDocument<DomViewModel>(start)!);
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        var before = connection.Account.GetPosition(symbol)?.Quantity ?? 0;
        Order[] Stops() => connection.Account.GetOrders().Where(o => o.Symbol == symbol && o.Type == OrderType.StopLoss && o.Status == OrderStatus.Open).ToArray();
        try
        {
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m }, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity > before, "the buy opened no long");
            // The DOM's AutoStop as the terminal places it for a new position: for the whole position, with no quantity.
            new BinanceFutureStrategicOrderHandler((StrategicOrderHandler)TradingCore.TradingSystem.StrategicOrderHandler).PlaceAutoStopLoss(
                new AutoOrderParams(symbol) { ExchangeConnectionID = connection.ID, OrderType = OrderType.StopLoss, Offset = 10, OffsetMode = AutoTakeStopMode.Ticks });
            await ExchangeTestKit.WaitForAsync(() => Stops().Length == 1, "the stop does not rest");
            var from = Stops()[0].StopPrice!.Value;
            await DomStandInTests.LayOutAsync(dom);
            var domView = dom.OwnerWindow;
            // A frame draws the SL label at the deals area's right edge, on the stop's row.
            domView.BeforeRender(true, true);
            using (var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(800, 600)))
                domView.DealsArea.DrawSlTpPnl(surface.Canvas, domView.Options!);
            // Grabbed by its PnL row, the row under the label's price row.
            Point At(long price) => domView.TranslatePoint(new Point(domView.DealsArea.Rect.Right - 5, dom.PriceToY(price) + dom.QuoteElementHeight), window)!.Value;
            var to = from - 4 * dom.RenderScalePrice;
            window.MouseMove(At(from), RawInputModifiers.None);
            window.MouseDown(At(from), MouseButton.Left, RawInputModifiers.None);
            Assert.True(domView.RootArea.IsMovingSlTp);
            window.MouseMove(At(to), RawInputModifiers.None);
            window.MouseUp(At(to), MouseButton.Left, RawInputModifiers.None);

            await ExchangeTestKit.WaitForAsync(() => Stops() is [var moved] && moved.StopPrice == to, "the dragged stop-loss does not rest alone at its new row");
        }
        finally
        {
            foreach (var stop in Stops())
                await futures.CancelOrderAsync(stop, "test");
            await RestorePositionAsync(connection, symbol, before);
            window.Close();
            dom.Dispose();
            ProgramCore.DockingManager.GetFactory().RemoveWindow(start);
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    /// <summary>The account is left as it was found (the stand-in's account serves every test): the position is traded back to its quantity before the test.</summary>
    private static async Task RestorePositionAsync(IExchangeUserConnection connection, Symbol symbol, long before)
    {
        var left = (connection.Account.GetPosition(symbol)?.Quantity ?? 0) - before;
        if (left == 0)
            return;
        await connection.GetUserConnection(SymbolType.Future)!.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market,
            left > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.UtcNow) { Quantity = symbol.GetRealQuantity(Math.Abs(left)) }, "test");
        await ExchangeTestKit.WaitForAsync(() => (connection.Account.GetPosition(symbol)?.Quantity ?? 0) == before, "the long was not closed");
    }
}
