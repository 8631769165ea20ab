using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Tests.Windows;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Tests.Exchanges;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Controls.DOM;
using SkiaSharp;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The DOM's price levels and clusters panel (job 6) on the stand-in exchange's symbol, as the user
/// works them with the mouse in the view.
/// </summary>
public sealed class DomLevelsAndClustersTests
{
    /// <summary>
    /// A level made by an L-click in the deals area is dragged to another row by its line, and an
    /// L-click on its row deletes it alone (the level's line takes the pointer, not the deals area
    /// under it, which would add a second level or nothing).
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_ALevelIsDraggedByItsLineAndDeletedByAnLClickOnIt()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null);
        var domView = dom.OwnerWindow;
        await DomStandInTests.LayOutAsync(dom);
        domView.BeforeRender(true, true);
        long from = dom.BestBid - 5 * dom.RenderScalePrice, to = from - 3 * dom.RenderScalePrice;
        // Each press 40 px beside the last (in the deals area), so that none counts as a double click.
        Point At(int press, long price) => new(domView.DealsArea.Rect.MidX + 40 * (press - 1), dom.PriceToY(price));
        void Drag(int press, long price, long toPrice)
        {
            window.MouseMove(At(press, price), RawInputModifiers.None);
            window.MouseDown(At(press, price), MouseButton.Left, RawInputModifiers.None);
            if (toPrice != price)
                window.MouseMove(At(press, toPrice), RawInputModifiers.LeftMouseButton);
            window.MouseUp(At(press, toPrice), MouseButton.Left, RawInputModifiers.None);
        }
        try
        {
            DomViewModel.IsLevelsProcessing = true;
            Drag(0, from, from);
            DomViewModel.IsLevelsProcessing = false;
            await ExchangeTestKit.WaitForAsync(() => domView.ClusterDealsArea.HasLevel(from), "an L-click made no level");

            Drag(1, from, to);
            Assert.Equal([to], symbol.PriceLevels.GetLevelsSnapshot().Select(l => l.PriceLong));

            DomViewModel.IsLevelsProcessing = true;
            Drag(2, to, to);
            Assert.Empty(symbol.PriceLevels.GetLevelsSnapshot());
        }
        finally
        {
            DomViewModel.IsLevelsProcessing = false;
            symbol.PriceLevels.Remove(symbol.PriceLevels.GetLevelsSnapshot());
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// A level's line double-clicked (which opens the levels editor) and its price then edited in the
    /// editor's row is drawn at the edited price, not where it was pressed.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_ALevelDoubleClickedAndEditedInTheEditor_IsDrawnAtItsNewPrice()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null);
        var domView = dom.OwnerWindow;
        await DomStandInTests.LayOutAsync(dom);
        long from = dom.BestBid - 5 * dom.RenderScalePrice, to = from - 3 * dom.RenderScalePrice;
        var level = new PriceLevel(PriceLevelType.Simple, symbol.TickSizeCount)
            { SymbolName = symbol.Name, ExchangeType = symbol.Exchange, SymbolType = symbol.Type, PriceLong = from };
        await symbol.PriceLevels.AddNewLevelAsync(level);
        try
        {
            domView.BeforeRender(true, true);
            var at = new Point(domView.DealsArea.Rect.MidX, dom.PriceToY(from));
            window.MouseMove(at, RawInputModifiers.None);
            for (var click = 0; click < 2; click++)
            {
                window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
                window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
            }
            using (var row = new PriceLevelViewModel(symbol, level))
                row.Price = symbol.GetRealPrice(to);

            domView.BeforeRender(true, true);
            var frame = new List<IRenderCommand>();
            domView.ClusterDealsArea.DrawLevels(ref frame, domView.Options!, domView.DealsArea.Rect, false);
            using var bitmap = new SKBitmap((int)domView.Bounds.Width, (int)domView.Bounds.Height);
            using (var canvas = new SKCanvas(bitmap))
                frame.ForEach(command => command.Execute(canvas));
            bool Drawn(long price) => bitmap.GetPixel((int)at.X, dom.PriceToY(price)).Alpha > 0;
            Assert.True(Drawn(to) && !Drawn(from), "the level is not drawn at its edited price");
        }
        finally
        {
            symbol.PriceLevels.Remove(symbol.PriceLevels.GetLevelsSnapshot());
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// The exchange's symbol list loaded again keeps the DOM's symbol the stored one, which was
    /// loaded from the database, when that one carries another server hash (as the market services'
    /// listing stores its symbols): a level added in the DOM is saved with it and comes back after
    /// a restart.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_TheSymbolListLoadedAgain_KeepsTheDomsSymbolWhoseLevelsAreSaved()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null);
        var exchange = TradingCore.ExchangeStorage[symbol.Exchange];
        try
        {
            symbol.ServerHashCode = ~symbol.ServerHashCode;
            Assert.True(await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(exchange.MarketDataProvider[symbol.Type]));
            Assert.Same(symbol, exchange.SymbolStorage[symbol.GetHashCode()]);
            Assert.True(symbol.PriceLevels.IsLoaded, "the DOM's symbol saves no level");
        }
        finally
        {
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// The levels editor (a double click on a level's line opens it): a click on a level's colour
    /// swatch opens the colour picker's palette, where its colour is chosen.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_ALevelsColourSwatchInTheEditor_OpensTheColourPicker()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null);
        await symbol.PriceLevels.AddNewLevelAsync(new PriceLevel(PriceLevelType.Simple, symbol.TickSizeCount)
            { SymbolName = symbol.Name, ExchangeType = symbol.Exchange, SymbolType = symbol.Type, PriceLong = dom.BestBid });
        var editor = new PriceLevelsEditor(dom, PriceLevelType.Simple);
        try
        {
            editor.Show();
            var swatch = await HeadlessSetup.UntilAsync(() => editor.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "ColorPreviewButton"));
            HeadlessSetup.Click(swatch);
            var picker = await HeadlessSetup.UntilAsync(() => editor.GetVisualDescendants().OfType<ColorPicker>().FirstOrDefault());
            Assert.True(picker.GetTemplateChildren().OfType<Button>().FirstOrDefault()?.Flyout?.IsOpen, "the swatch opened no colour palette");
        }
        finally
        {
            editor.Close();
            symbol.PriceLevels.Remove(symbol.PriceLevels.GetLevelsSnapshot());
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// A new DOM shows the clusters panel beside the deals area, and its frames draw the stand-in's
    /// trades bucket by bucket; with EnableDoubleClickClustersHide on, a double click in the deals
    /// area hides it (the deals take the whole width).
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_TheClustersPanelDrawsTheTradesBuckets_AndADoubleClickHidesIt()
    {
        var (dom, window, _) = await DomStandInTests.OpenDomAsync(null);
        var domView = dom.OwnerWindow;
        await DomStandInTests.LayOutAsync(dom);
        var setting = ProgramCore.ConfigManager.DOM.EnableDoubleClickClustersHide;
        try
        {
            await ExchangeTestKit.WaitForAsync(() =>
            {
                using var lease = dom.ClustersElements.AcquireClusters(dom.TimeFrame, dom.RenderScalePrice);
                return lease.Snapshot.Count > 0;
            }, "no trade reached the clusters");
            domView.BeforeRender(true, true);
            Assert.True(domView.ClustersArea.Rect.Width > 0, "the DOM shows no clusters panel");
            var frame = new List<IRenderCommand>();
            domView.ClustersArea.BuildBackground(ref frame, domView.Options!);
            // Each bucket drawn is clipped to its own column, inside the panel's own clip.
            Assert.True(frame.OfType<ClipRectCommand>().Count() > 1, "the clusters panel draws no bucket");

            ProgramCore.ConfigManager.DOM.EnableDoubleClickClustersHide = true;
            var at = new Point(domView.DealsArea.Rect.MidX, domView.DealsArea.Rect.MidY);
            window.MouseMove(at, RawInputModifiers.None);
            for (var click = 0; click < 2; click++)
            {
                window.MouseDown(at, MouseButton.Left, RawInputModifiers.None);
                window.MouseUp(at, MouseButton.Left, RawInputModifiers.None);
            }
            Assert.Equal(0, domView.ClustersArea.Rect.Width);
        }
        finally
        {
            ProgramCore.ConfigManager.DOM.EnableDoubleClickClustersHide = setting;
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// With gradient colouring, a cell's colour deepens with its side's share of the column's maximum
    /// on both sides: the column's strongest sell takes the full ask colour (index 0) as its strongest
    /// buy takes the full bid colour (7), and a small sell a faded ask colour (3).
    /// </summary>
    [Fact]
    public void Clusters_TheColumnsStrongestSell_TakesTheFullAskColour()
    {
        Assert.Equal(7, ClustersArea.GetDeltaGradientBucket(100, 0, 100, 100));
        Assert.Equal(0, ClustersArea.GetDeltaGradientBucket(0, 100, 100, 100));
        Assert.Equal(3, ClustersArea.GetDeltaGradientBucket(0, 10, 100, 100));
    }
}
