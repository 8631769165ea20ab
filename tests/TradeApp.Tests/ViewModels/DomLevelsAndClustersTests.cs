using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using TradeApp.Tests.Exchanges;
using TradeApp.ViewModels.Docking.Documents;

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
}
