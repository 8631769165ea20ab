using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.Windows.DOM;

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

    /// <summary>
    /// 0.1 typed into the settings' MinVolumeToHideDeals (DealsDOMSettingsControl) stays 0.1 lots
    /// and shows its dollar value at the symbol's price beside it.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_MinVolumeToHideDealsTypedInTheSettings_ShowsItsDollarValue()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null, name: "BTCUSDT");
        var control = new DealsDOMSettingsControl { Owner = dom.OwnerWindow };
        var settings = new Window { Content = control };
        try
        {
            settings.Show();
            var inputs = control.GetVisualDescendants().OfType<NumericUpDownExtended>().ToList();
            inputs[0].Focus();
            foreach (var c in "0.1")
                settings.KeyTextInput(c.ToString());
            Dispatcher.UIThread.RunJobs();
            var price = symbol.GetRealPrice(symbol.OrderBook.BestAsk);
            Assert.Equal(0.1m, inputs[0].Value);
            Assert.InRange(inputs[1].Value ?? 0, 0.1m * price - 1, 0.1m * price + 1);
        }
        finally
        {
            ((DealsDOMSettingsViewModel)control.DataContext!).ResetMinVolumeToHideDealsCommand.Execute().Subscribe();
            settings.Close();
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// A larger app font size gives taller rows, and the smallest deal circle follows the new row
    /// height (1.5 rows across), not the old one.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_FontSizeChanged_SizesDealsFromTheNewRowHeight()
    {
        var (dom, window, _) = await DomStandInTests.OpenDomAsync(null);
        var general = ProgramCore.ConfigManager.General;
        var size = general.AppFontSize;
        var height = dom.QuoteElementHeight;
        try
        {
            general.AppFontSize = size + 10;
            await ExchangeTestKit.WaitForAsync(() => dom.QuoteElementHeight != height
                && dom.DealsSettings!.MinRadius == (int)Math.Ceiling((int)(dom.QuoteElementHeight * 1.5) / 2f),
                "the deals keep the old row height's radius", 10);
        }
        finally
        {
            general.AppFontSize = size;
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// The big-volume multiplier's up arrow (GeneralDOMSettingsControl) steps on from the ×1 in
    /// effect while none is set: ×2, not ×0, which would make big volume 1 zero.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_TheMultipliersUpArrow_StepsFromTheMultiplierInEffect()
    {
        var (dom, window, _) = await DomStandInTests.OpenDomAsync(null);
        var general = dom.UserSettings.GeneralConfig;
        var multiplier = general.BigVolume1Multiplier;
        general.BigVolume1Multiplier = null;
        var control = new GeneralDOMSettingsControl { Owner = dom.OwnerWindow };
        var settings = new Window { Content = control };
        try
        {
            settings.Show();
            var spinner = control.FindControl<NumericUpDownExtended>("Multiplier1Numeric")!.GetVisualDescendants().OfType<ButtonSpinner>().Single();
            spinner.RaiseEvent(new SpinEventArgs(ButtonSpinner.SpinEvent, SpinDirection.Increase));
            Assert.Equal(2m, general.BigVolume1Multiplier);
        }
        finally
        {
            general.BigVolume1Multiplier = multiplier;
            settings.Close();
            window.Close();
            dom.Dispose();
        }
    }

    /// <summary>
    /// The auto-volume switch (P, AutoPopulateVolumesCommand) turned on fills the full scale from the
    /// book, in dollars and in the symbol's lots at its price, and the values stay while it is on
    /// (the view's next settings, as a scroll of the middle price takes them, keep them).
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_AutoVolumesOn_KeepTheirValuesInLotsAtTheSymbolsPrice()
    {
        await StandInExchange.StartAsync();
        // A DOM of the workspace (the auto volumes fill every open DOM of the symbol).
        var start = ProgramCore.DockingManager.CreateStartWindow()!;
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null,
            (DomViewModel)ProgramCore.DockingManager.GetFactory().CreateWindowDocument<DomViewModel>(start)!);
        try
        {
            if (dom.UserSettings.GeneralConfig.AutoPopulateVolumes)
                dom.ToggleAutoPopulateVolumes();
            dom.ToggleAutoPopulateVolumes();
            dom.MiddlePrice += 10 * dom.RenderScalePrice;

            var general = dom.UserSettings.GeneralConfig;
            Assert.True(general.AutoPopulateVolumes);
            Assert.True(general.FullScaleVolumeInUSD > 0, "the switch reads on with no values");
            Assert.InRange(general.FullScaleVolume - symbol.GetLotsFromUSD(general.FullScaleVolumeInUSD), -0.01m, 0.01m);

            // Another symbol chosen in the DOM gets values of its own book (its stored ones load with
            // its book, then its trades recalculate them), without the switch turned off and on again,
            // once the recalculations after the first symbol's first trade (3 and 6 s on) are over.
            await Task.Delay(6000);
            var (_, _, btc) = await DomStandInTests.OpenDomAsync(null, dom, "BTCUSDT");
            await Task.Delay(2000);
            var loaded = dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD;
            await ExchangeTestKit.WaitForAsync(() => dom.UserSettings.GeneralConfig is { AutoPopulateVolumes: true, FullScaleVolumeInUSD: > 0 } other
                && other.FullScaleVolumeInUSD != loaded && Math.Abs(other.FullScaleVolume - btc.GetLotsFromUSD(other.FullScaleVolumeInUSD)) <= 0.01m,
                "the new symbol's auto volumes stay as loaded", 10);
        }
        finally
        {
            window.Close();
            dom.Dispose();
            ProgramCore.DockingManager.GetFactory().RemoveWindow(start);
        }
    }

    /// <summary>
    /// The exchange's sizes in USDT applied to a futures DOM (connected, so its purchasing power is
    /// known) recalculate its leverages; its percents keep their defaults.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_GlobalVolumesInUSDT_RecalculateTheFuturesLeverages()
    {
        var connection = await DomStandInTests.ConnectAsync();
        var (dom, window, _) = await DomStandInTests.OpenDomAsync(connection);
        try
        {
            await ExchangeTestKit.WaitForAsync(() => dom.GetPurchasingPower(true) > 0, "the DOM knows no purchasing power");
            var volumes = new VolumesConfig();
            var global = new TradeApp.Models.Configuration.VolumeSettings { GlobalVolumeModeType = TradeApp.Core.Enums.GlobalVolumeModeType.USDT };
            global.Volumes[TradeApp.Core.Enums.GlobalVolumeModeType.USDT] = [1000m, 2000m, 3000m, 4000m, 5000m];
            volumes.ApplyGlobalSettings(global, dom);

            Assert.Equal(VolumesConfig.GetDefaultVolumes(TradeApp.Core.Enums.LocalVolumeModeType.PercentFromPurchasingPower), volumes.Volumes[TradeApp.Core.Enums.LocalVolumeModeType.PercentFromPurchasingPower]);
            Assert.Equal(dom.RecalculateFromUSDT(5000m).percentValue, volumes.Volumes[TradeApp.Core.Enums.LocalVolumeModeType.Leverage][4]);
        }
        finally
        {
            window.Close();
            dom.Dispose();
            await ExchangeTestKit.RemoveConnectionAsync(connection);
        }
    }

    /// <summary>
    /// AutoStop 20 set in the settings dialog after a volume update, then a scroll of the middle
    /// price while it is open: the dialog's save on closing stores it for the symbol.
    /// </summary>
    [AvaloniaFact]
    public async Task Dom_SettingsDialogEdit_IsStoredAfterAVolumeUpdateAndAScroll()
    {
        var (dom, window, symbol) = await DomStandInTests.OpenDomAsync(null);
        var dialog = new DOMSettingsWindow(dom.OwnerWindow!, default);
        try
        {
            new ShowDOMSettingsMessage(dialog, window, dom).ShowDialog();
            Dispatcher.UIThread.RunJobs();
            dom.RecalculateVolumeItems();
            ((TradingDOMSettingsViewModel)dialog.TradingSettingsControl.DataContext!).AutoStop = 20;
            dom.MiddlePrice += 10 * dom.RenderScalePrice;
            dialog.Close();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(20, DOMUserConfig.GetSettings(symbol).TradingConfig.AutoStop);
        }
        finally
        {
            // The symbol's stored AutoStop follows the exchange's again (0) for the other tests.
            DOMUserConfig.GetSettings(symbol).TradingConfig.IsAutoStopSetLocally = false;
            window.Close();
            dom.Dispose();
        }
    }
}
