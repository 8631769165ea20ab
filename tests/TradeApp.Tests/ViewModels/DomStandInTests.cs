using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using TradeApp.Core.Docking;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Windows.DOM;
using TradeApp.Controls.Render.Commands;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SkiaSharp;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Models.TradingSystem.PriceLevels;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// A DOM (job 6) opened on the stand-in exchange's symbol, as the menu's DOM (DockFactory) makes it,
/// its view built as the dock builds it and the symbol handed to it as the symbol selector does: it
/// shows the stand-in's order book, and a click on it trades through the user's connection.
/// </summary>
public sealed class DomStandInTests
{
    [AvaloniaFact]
    public async Task Dom_OnTheStandInsSymbol_ShowsTheStandInsOrderBook()
    {
        var (dom, window, symbol) = await OpenDomAsync(null);

        // Its best bid and ask (and middle price) come from the stand-in's book, which walks a few
        // ticks at a time.
        var (bid, ask) = await StandInBestAsync(symbol);
        Assert.InRange(dom.BestBid, bid - 100, bid + 100);
        Assert.InRange(dom.BestAsk, ask - 100, ask + 100);
        Assert.InRange(dom.MiddlePrice, bid - 100, ask + 100);

        // A frame of its view (as the render thread prepares one) lays the rows out around the middle
        // price: the book inside the view, price rows from its top to its bottom.
        var domView = dom.OwnerWindow;
        Assert.True(domView.BeforeRender(true, true));
        var rows = domView.QuotesArea.PriceCount * dom.RenderScalePrice;
        Assert.InRange(dom.PriceToY(dom.BestAsk), 0, (int)domView.Bounds.Height);
        Assert.InRange(dom.PriceToY(dom.BestBid), 0, (int)domView.Bounds.Height);
        Assert.True(dom.PriceToY(dom.MiddlePrice + rows) <= 0 && dom.PriceToY(dom.MiddlePrice - rows) >= domView.Bounds.Height);
        // Its volume column shows the levels' fractions of a coin (the exchange's default accuracy, two digits).
        Assert.Contains(domView.Options!.QuoteRenderElements!.Values, q => q.VolumeText.Contains('.'));

        // Once the book strays towards the view's edge (here the view was scrolled up by its half), the
        // frames scroll the middle price back to it (auto-centering is on by default).
        dom.MiddlePrice += rows;
        for (var frame = 0; Math.Abs(dom.MiddlePrice - dom.GetCenterPrice(true, true)) > rows / 2; frame++)
        {
            Assert.True(frame < 100, "the DOM does not follow its book");
            domView.BeforeRender(false, false);
        }
        window.Close();
        dom.Dispose();
    }

    /// <summary>
    /// Trading by mouse: a left click on a bid row below the spread, as the view hands it to the
    /// quotes area under the cursor, buys by limit at that row's price through the DOM's connection.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_LeftClickOnABidRow_PlacesABuyLimitOrderAtThatRowsPrice()
    {
        var connection = await ConnectAsync();
        var (dom, window, symbol) = await OpenDomAsync(connection);
        var domView = dom.OwnerWindow;
        await LayOutAsync(dom);

        // Ten rows below the best bid, in the quotes area's price column.
        var price = dom.BestBid - 10 * dom.RenderScalePrice;
        var row = new Point(domView.QuotesArea.Rect.Left + 10, dom.PriceToY(price));
        window.MouseMove(row, RawInputModifiers.None);
        domView.BeforeRender(false, false);
        window.MouseDown(row, MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(row, MouseButton.Left, RawInputModifiers.None);

        Order? placed = null;
        await ExchangeTestKit.WaitForAsync(() => (placed = connection.Account.GetOrders().FirstOrDefault(o => o.Symbol == symbol && o.Status is OrderStatus.Open or OrderStatus.Filled)) != null, "the click placed no order");
        Assert.Equal((OrderType.Limit, OrderSide.Buy, price), (placed.Type, placed.Side, placed.Price));
        if (placed.Status == OrderStatus.Open)
            await connection.GetUserConnection(SymbolType.Future)!.CancelOrderAsync(placed, "test");
        window.Close();
        dom.Dispose();
        await ExchangeTestKit.RemoveConnectionAsync(connection);
    }

    /// <summary>
    /// A DOM as the menu's DOM (DockFactory) makes it, its view built as the dock builds it and the
    /// stand-in's ETHUSDT future handed to it as the symbol selector does, once its book shows.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_HoverOnTheDealsSettingsButton_HighlightsIt()
    {
        var (dom, window, _) = await OpenDomAsync(null);
        var domView = dom.OwnerWindow;
        // The deals area is laid out beside the clusters panel once the quotes have their width.
        await LayOutAsync(dom);
        domView.BeforeRender(true, true);
        var button = domView.DealsArea.SettingsButton;
        window.MouseMove(new Point(button.Shift.X + button.Bounds.Width / 2, button.Shift.Y + button.Bounds.Height / 2), RawInputModifiers.None);
        Assert.Same(button, domView.LastHovered);
        Assert.True(button.IsHovered);
        window.Close();
        dom.Dispose();
    }

    /// <summary>
    /// A change of symbol in an open DOM, as the symbol selector (or a link message) hands it over:
    /// the old book is dropped and the new symbol's book is subscribed and shown.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_SymbolChangedInAnOpenDom_ShowsTheNewSymbolsBook()
    {
        var (dom, window, _) = await OpenDomAsync(null);
        var btc = await StandInSymbolAsync("BTCUSDT");
        dom.UpdateSymbol(new SelectedSymbolArgs(null!, btc));
        var (bid, ask) = await StandInBestAsync(btc);
        await ExchangeTestKit.WaitForAsync(() => Math.Abs(dom.BestBid - bid) <= 100 && Math.Abs(dom.BestAsk - ask) <= 100,
            $"the DOM shows {dom.BestBid}/{dom.BestAsk}, the stand-in's book {bid}/{ask}");
        window.Close();
        dom.Dispose();
    }

    /// <summary>The price levels editor (the DOM's levels menu) lists the DOM's levels, a row each.</summary>
    [AvaloniaFact]
    public async Task LevelsEditor_ListsTheDomsLevels()
    {
        var (dom, window, symbol) = await OpenDomAsync(null);
        var level = new PriceLevel(Guid.NewGuid(), symbol.Name, ExchangeType.Binance, SymbolType.Future, PriceLevelType.Simple, DateTime.UtcNow,
            symbol.GetRealPrice(dom.BestBid), Colors.Red, 1, false, false, symbol.TickSizeCount, TradeApp.Core.Enums.DashStyle.Solid);
        symbol.PriceLevels.Add(level);
        var editor = new PriceLevelsEditor(dom, PriceLevelType.Simple);
        editor.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Single(editor.GetVisualDescendants().OfType<Button>(), b => b.Name == "ColorPreviewButton");
        editor.Close();
        symbol.PriceLevels.Remove([level]);
        window.Close();
        dom.Dispose();
    }

    /// <summary>The levels editor's Add makes a level whose row takes the price a user types into it, key by key.</summary>
    [AvaloniaFact]
    public async Task LevelsEditor_Add_StoresThePriceTyped()
    {
        var (dom, window, symbol) = await OpenDomAsync(null);
        var editor = new PriceLevelsEditor(dom, PriceLevelType.Simple);
        editor.Show();
        var levels = ((TradeApp.ViewModels.Controls.DOM.PriceLevelsViewModel)editor.DataContext!).LevelsViewModel.Levels;
        ((System.Windows.Input.ICommand)((TradeApp.ViewModels.Controls.DOM.PriceLevelsViewModel)editor.DataContext!).AddLevelCommand).Execute(null);
        var price = await TradeApp.Tests.Windows.HeadlessSetup.UntilAsync(() => editor.GetVisualDescendants().OfType<TradeApp.Controls.DOM.DeferredLevelEditor>().FirstOrDefault());
        var at = price.TranslatePoint(new Point(5, 5), editor)!.Value;
        editor.MouseDown(at, MouseButton.Left);
        editor.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        foreach (var c in "59983.5")
        {
            var key = c == '.' ? PhysicalKey.Period : PhysicalKey.Digit0 + (c - '0');
            editor.KeyPressQwerty(key, RawInputModifiers.None);
            editor.KeyTextInput(c.ToString());
            editor.KeyReleaseQwerty(key, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
        }
        editor.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        editor.KeyReleaseQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(59983.5m, Assert.Single(levels).Source.Price);
        editor.Close();
        dom.ClearLevels();
        window.Close();
        dom.Dispose();
    }

    /// <summary>
    /// A DOM given its symbol before its view is built (as a tab group makes it,
    /// DockFactory.CreateTabGroupDOMDock): the view the dock builds then draws its first frame, its
    /// areas' texts and its prints with theirs.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_ViewBuiltAfterItsSymbol_DrawsItsFirstFrame()
    {
        var symbol = await StandInSymbolAsync("ETHUSDT");
        ProgramCore.ConfigManager.General.Font = GeneralConfig.DefaultFont;
        var dom = new DomViewModel { Title = "DOM", CanFloat = false, HasOwnCloseButton = true };
        dom.UpdateSymbol(new SelectedSymbolArgs(null!, symbol));
        // Without its view the DOM subscribes after a random 2 to 6 s (Symbol.CombinedSubscribeAsync's delay), then loads its book.
        await ExchangeTestKit.WaitForAsync(() => dom.IsOrderbookStarted && dom.DealElements.Length > 0, "the DOM shows no trades", 30);
        var window = new Window { Width = 800, Height = 600, Content = new DocumentViewLocator().Build(dom), DataContext = dom };
        window.Show();
        Assert.Contains(RenderFrame(dom.OwnerWindow), c => c is DrawTextCommand);
        window.Close();
        dom.Dispose();
    }

    /// <summary>
    /// F11 (ShowDOMFullScreenWindowCommand) moves the DOM into DOMFullScreenWindow, whose own view
    /// takes its view model: that view draws its frames, the DOM's texts and its prints with theirs.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_InTheFullScreenWindow_DrawsItsFrames()
    {
        var (dom, window, _) = await OpenDomAsync(null);
        await ExchangeTestKit.WaitForAsync(() => dom.DealElements.Length > 0, "the DOM shows no trades");
        var fullScreen = new DOMFullScreenWindow(dom);
        fullScreen.Show();
        Assert.Same(fullScreen.DOMControl, dom.OwnerWindow);
        Assert.Contains(RenderFrame(fullScreen.DOMControl), c => c is DrawTextCommand);
        fullScreen.Close();
        window.Close();
        dom.Dispose();
    }

    /// <summary>
    /// A DOM with a position open: the frame its view draws (DOMWindow.DrawLayers, each frame's
    /// layers) shows the position strip, whose PnL, in the money unit, reaches the canvas.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_WithAPosition_DrawsThePositionStrip()
    {
        var connection = await ConnectAsync();
        var (dom, window, symbol) = await OpenDomAsync(connection);
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m }, "test");
        try
        {
            await ExchangeTestKit.WaitForAsync(() => dom.HasPosition, "the buy opened no position");
            await LayOutAsync(dom);
            // The canvas keeps the texts drawn on it (an SVG's text elements).
            using var svg = new MemoryStream();
            using (var canvas = SKSvgCanvas.Create(new SKRect(0, 0, 800, 600), svg))
                typeof(DOMWindow).GetMethod("DrawLayers", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dom.OwnerWindow, [canvas]);
            Assert.Matches(@">\s*-?\d+([.,]\d\d)?\$\s*</text>", System.Text.Encoding.UTF8.GetString(svg.ToArray()));
        }
        finally
        {
            // The account is left as it was found (the stand-in's account serves every test).
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Sell, DateTime.UtcNow) { Quantity = 0.001m }, "test");
            await ExchangeTestKit.WaitForAsync(() => !dom.HasPosition, "the long was not closed");
            window.Close();
            dom.Dispose();
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    /// <summary>
    /// The leverage popup that the deals area's leverage button opens (DOMLeveragesPopup): a
    /// leverage typed in it and Enter is set on the exchange, and the button shows it.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_LeverageTypedInItsPopup_IsSetOnTheExchange()
    {
        var connection = await ConnectAsync();
        var (dom, window, symbol) = await OpenDomAsync(connection);
        var popup = new DOMLeveragesPopup(dom);
        var popupWindow = new Window { Content = popup };
        popupWindow.Show();
        popup.FindControl<NumericUpDownExtended>("LeverageNumeric")!.Focus();
        popupWindow.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        popupWindow.KeyTextInput("10");
        popupWindow.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetCurrentLeverage(symbol) == 10, $"the account's leverage is {connection.Account.GetCurrentLeverage(symbol)}");
        await ExchangeTestKit.WaitForAsync(() => dom.CurrentLeverageStr == "x10", $"the button shows {dom.CurrentLeverageStr}");
        popupWindow.Close();
        window.Close();
        dom.Dispose();
        await ExchangeTestKit.RemoveConnectionAsync(connection);
    }

    /// <summary>
    /// The scale popup (DOMScalePopup) in percent mode: its box emptied and Enter fall back to the
    /// saved percent step, not to the price step.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_ScaleBoxEmptiedInPercentMode_FallsBackToThePercentStep()
    {
        var (dom, window, _) = await OpenDomAsync(null);
        var popup = new DOMScalePopup(dom);
        ((TradeApp.ViewModels.Controls.DOM.DOMScalePopupViewModel)popup.DataContext!).IsScaleInPercent = true;
        var popupWindow = new Window { Content = popup };
        popupWindow.Show();
        popup.FindControl<NumericUpDownExtended>("ScalePercentNumeric")!.Focus();
        popupWindow.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        popupWindow.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        popupWindow.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal(dom.UserSettings.ScalePercent, Convert.ToDecimal(dom.ScalePriceTemp, CultureInfo.InvariantCulture));
        popupWindow.Close();
        window.Close();
        dom.Dispose();
    }

    /// <summary>The user's Binance connection on the stand-in, as the settings' Connections add and switch it on.</summary>
    internal static async Task<IExchangeUserConnection> ConnectAsync()
    {
        await StandInExchange.StartAsync();
        var connection = TradingCore.ExchangeStorage[ExchangeType.Binance].AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        // The DOM trades once the account's futures balance has come in.
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetAsset("USDT", AssetType.Future) is not null, "the account shows no balance");
        return connection;
    }

    /// <summary>The stand-in's future of that name, once Binance's market data lists it.</summary>
    private static async Task<Symbol> StandInSymbolAsync(string name)
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        if (!exchange.SymbolStorage.GetSymbols(SymbolType.Future).Any(s => s.Name == name))
            Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        return exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == name);
    }

    /// <summary>The best bid and ask of the stand-in's book for the symbol now.</summary>
    private static async Task<(long Bid, long Ask)> StandInBestAsync(Symbol symbol)
    {
        using var http = new HttpClient();
        using var depth = JsonDocument.Parse(await http.GetStringAsync(
            Environment.GetEnvironmentVariable("TRADEAPP_BINANCE_ENDPOINT") + $"/fapi/v1/depth?symbol={symbol.Name}&limit=1", TestContext.Current.CancellationToken));
        long Best(string side) => symbol.GetLongPrice(decimal.Parse(depth.RootElement.GetProperty(side)[0][0].GetString()!, CultureInfo.InvariantCulture));
        return (Best("bids"), Best("asks"));
    }

    /// <summary>
    /// A frame of the view as DOMWindow.DrawLayers makes it: its background and middle layers built
    /// (an area's failure there is logged, VisualArea.BuildBackground's AppRenderError, not thrown,
    /// so the log is read) and drawn on a canvas.
    /// </summary>
    private static List<IRenderCommand> RenderFrame(DOMWindow view)
    {
        var errors = new RenderErrors();
        var log = Log.Logger;
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(errors).CreateLogger();
        try
        {
            Assert.True(view.BeforeRender(true, true));
            var frame = view.RenderBackgound(default).Concat(view.RenderMiddle(default)).ToList();
            Assert.True(errors.Errors.IsEmpty, string.Join(Environment.NewLine, errors.Errors));
            using var bitmap = new SKBitmap((int)view.Bounds.Width, (int)view.Bounds.Height);
            using var canvas = new SKCanvas(bitmap);
            frame.ForEach(command => command.Execute(canvas));
            return frame;
        }
        finally
        {
            Log.Logger = log;
        }
    }

    private sealed class RenderErrors : ILogEventSink
    {
        internal ConcurrentQueue<string> Errors { get; } = new();

        public void Emit(LogEvent logEvent)
        {
            if (logEvent.MessageTemplate.Text == "AppRenderError")
                Errors.Enqueue(logEvent.Exception?.ToString() ?? "");
        }
    }

    /// <summary>
    /// Frames as the render thread builds them, until the first background has sized the quotes area
    /// to its price texts and no scroll is under way.
    /// </summary>
    internal static async Task LayOutAsync(DomViewModel dom)
    {
        var domView = dom.OwnerWindow;
        for (var end = DateTime.UtcNow.AddSeconds(10); domView.QuotesArea.Rect.Width <= 0 || domView.NeedScroll; await Task.Delay(20))
        {
            Assert.True(DateTime.UtcNow < end, $"the DOM lays out no quotes: width {domView.QuotesArea.Rect.Width}, scroll to {domView.ScrollToPrice} from {dom.MiddlePrice}, view {domView.Bounds}");
            // A scroll under way ends where it goes at once (its frames may be many from a far middle).
            if (domView.NeedScroll)
                dom.MiddlePrice = domView.ScrollToPrice;
            domView.BeforeRender(true, true);
            domView.RenderBackgound(default);
        }
    }

    internal static async Task<(DomViewModel, Window, Symbol)> OpenDomAsync(IExchangeUserConnection? connection, DomViewModel? dom = null, string name = "ETHUSDT")
    {
        var symbol = await StandInSymbolAsync(name);

        // The DOM's font as the account's settings load it when none is stored (ConfigManager.LoadFromDB).
        ProgramCore.ConfigManager.General.Font = GeneralConfig.DefaultFont;
        dom ??= new DomViewModel { Title = "DOM", CanFloat = false, HasOwnCloseButton = true };
        // Its view as the dock builds a document's view (DocumentViewLocator), in a window; a DOM of a
        // workspace keeps the view its dock presents (a second build would dispose that one).
        Dispatcher.UIThread.RunJobs();
        var window = dom.OwnerWindow is { } built ? (Window)TopLevel.GetTopLevel(built)!
            : new Window { Width = 800, Height = 600, Content = new DocumentViewLocator().Build(dom), DataContext = dom };
        window.Show();
        dom.UpdateSymbol(new SelectedSymbolArgs(connection!, symbol));
        await ExchangeTestKit.WaitForAsync(() => dom.IsOrderbookStarted && dom.BestBid > 0 && dom.BestAsk > dom.BestBid, "the DOM shows no order book");
        return (dom, window, symbol);
    }
}
