using System.Reflection;
using Avalonia.Headless.XUnit;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Models.Configuration.App;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// A DOM as the menu makes it, before the symbol selector hands it a symbol: a cluster rebuild
/// (a scale or settings change asks one) has no symbol to load the cluster history for.
/// </summary>
public sealed class DomClustersHistoryTests
{
    [AvaloniaFact]
    public async Task Dom_WithoutASymbol_DropsAClusterRebuildInsteadOfLoadingHistory()
    {
        TestModeSetup.StartUserServices();
        ExchangeTestKit.EnsureExchanges();
        ProgramCore.ConfigManager.General.Font = GeneralConfig.DefaultFont;
        var dom = new DomViewModel { Title = "DOM", CanFloat = false, HasOwnCloseButton = true };
        // Each cluster history load takes the next generation (DomViewModel.LoadClustersHistoryAsync).
        var loads = typeof(DomViewModel).GetField("_clustersLoadGeneration", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var before = (long)loads.GetValue(dom)!;

        // The DOM's loop takes pending rebuilds with its next message (the first one, with the deals
        // rebuild that a new DOM has pending, passes by).
        dom.Messages.Writer.TryWrite(new BusMessage(dom, new object()));
        await ExchangeTestKit.WaitForAsync(() => !dom.NeedRebuildDeals, "the DOM's loop took no message");

        dom.NeedRebuildClustes = true;
        dom.Messages.Writer.TryWrite(new BusMessage(dom, new object()));

        await ExchangeTestKit.WaitForAsync(() => !dom.NeedRebuildClustes, "the DOM's loop took no rebuild");
        Assert.Equal(before, (long)loads.GetValue(dom)!);
    }
}
