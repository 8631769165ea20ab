/*
 * Checks a DOM's TradingConfig three ways: a Newtonsoft.Json round trip keeps each distance with
 * its mode and local flag, JSON from before modes existed is turned into modes, and
 * ApplyGlobalSettings copies an exchange's TradingSettings only into groups the DOM has not set
 * itself. Each test builds its own config, so no state is shared between them.
 */
using Newtonsoft.Json;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;

namespace TradeApp.Tests.Models;

/// <summary>
/// A DOM's own order settings (saved as JSON with the DOM's settings) and how the exchange's
/// settings reach them.
/// </summary>
public sealed class DomTradingConfigTests
{
    [Fact]
    public void ModesSurviveTheSavedJson()
    {
        var saved = new TradingConfig
        {
            AutoStop = 5m, AutoStopMode = AutoTakeStopMode.Money, IsAutoStopSetLocally = true,
            AutoTake = 12m, AutoTakeMode = AutoTakeStopMode.Ticks,
            StopOrderSlippage = 3m, StopOrderSlippageMode = SlippageMode.Ticks,
        };

        // Default serializer settings are used, so only what TradingConfig itself declares decides
        // which values survive the trip.
        var loaded = JsonConvert.DeserializeObject<TradingConfig>(JsonConvert.SerializeObject(saved))!;

        Assert.Equal((5m, AutoTakeStopMode.Money, true), (loaded.AutoStop, loaded.AutoStopMode, loaded.IsAutoStopSetLocally));
        Assert.Equal((12m, AutoTakeStopMode.Ticks), (loaded.AutoTake, loaded.AutoTakeMode));
        Assert.Equal((3m, SlippageMode.Ticks), (loaded.StopOrderSlippage, loaded.StopOrderSlippageMode));

        // Settings saved before modes existed hold only the percent flag.
        var older = JsonConvert.DeserializeObject<TradingConfig>("{\"AutoTake\":15,\"AutoTakeIsPercent\":true}")!;
        // A true flag alone yields Percent with no explicit migrate call, so this mapping already
        // happens while the JSON is read.
        Assert.Equal((15m, AutoTakeStopMode.Percent), (older.AutoTake, older.AutoTakeMode));
    }

    [Fact]
    public void AFalsePercentFlagKeepsTheMoneyOrTicksDistance()
    {
        // Saved before modes existed: an absolute auto-stop; and saved with the flag after the mode.
        var older = JsonConvert.DeserializeObject<TradingConfig>("{\"AutoStop\":15,\"AutoStopIsPercent\":false}")!;
        var withFlag = JsonConvert.DeserializeObject<TradingConfig>("{\"AutoTake\":12,\"AutoTakeMode\":\"Ticks\",\"AutoTakeIsPercent\":false}")!;
        // A false flag is migrated by an explicit call, and the call must leave a mode read from
        // the JSON, such as the Ticks in withFlag, as it was.
        older.MigrateAutoTakeStopModes();
        withFlag.MigrateAutoTakeStopModes();

        // With no mode saved, a false percent flag means an absolute distance, so 15 becomes 15 in
        // Money.
        Assert.Equal((15m, AutoTakeStopMode.Money), (older.AutoStop, older.AutoStopMode));
        Assert.Equal((12m, AutoTakeStopMode.Ticks), (withFlag.AutoTake, withFlag.AutoTakeMode));
    }

    [Fact]
    public void ExchangeSettingsReachOnlyTheGroupsNotSetLocally()
    {
        var dom = new TradingConfig { AutoStop = 1m, AutoStopMode = AutoTakeStopMode.Ticks, IsAutoStopSetLocally = true };
        var exchange = new TradingSettings
        {
            AutoStop = 2m, AutoStopMode = AutoTakeStopMode.Percent,
            AutoTake = 4m, AutoTakeMode = AutoTakeStopMode.Money,
            TriggerSlippage = 0.5m, TriggerSlippageMode = SlippageMode.Percent,
        };

        // Only the auto-stop group is marked as set locally, so this call is expected to change
        // the auto-take and trigger slippage but not the stop.
        dom.ApplyGlobalSettings(exchange);

        // The locally set stop keeps 1 in Ticks instead of taking the exchange's 2 in Percent.
        Assert.Equal((1m, AutoTakeStopMode.Ticks), (dom.AutoStop, dom.AutoStopMode));
        // The exchange's TriggerSlippage arrives in the DOM's TriggerOrderSlippage, so 0.5 shows
        // up under the other name.
        Assert.Equal((4m, AutoTakeStopMode.Money, 0.5m), (dom.AutoTake, dom.AutoTakeMode, dom.TriggerOrderSlippage));
    }
}
