using Avalonia.Headless.XUnit;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The DOM's own settings (job 6) on the stand-in exchange's symbol, as its settings window edits them.
/// </summary>
public sealed class DomSettingsStandInTests
{
    /// <summary>
    /// Deals → MinVolumeToHideDeals 0.1 hides the trades under 0.1 of the symbol's lots (the
    /// threshold in the symbol's decimals, not in DealsConfig's default 8).
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_MinVolumeToHideDeals_IsInTheSymbolsLots()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null);
        var deals = new DealsDOMSettingsViewModel(dom.Symbol, dom.UserSettings.DealsConfig);
        try
        {
            deals.MinVolumeToHideDeals = 0.1m;
            Assert.Equal(symbol.GetLongQuantity(0.1m), dom.UserSettings.DealsConfig.MinVolumeToHideDealsLong);
        }
        finally
        {
            deals.ResetMinVolumeToHideDealsCommand.Execute().Subscribe();
            window.Close();
            dom.Dispose();
        }
    }
}
