using System.Globalization;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Braroro;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Windows;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Tests.Models;

/// <summary>
/// Signal levels of the DOM and chart: when a tick crosses one it fires (PriceLevelsStorage asks
/// each level), once, or once a minute when repeatable.
/// </summary>
public sealed class PriceLevelsTests
{
    private static PriceLevel Level(PriceLevelType type, bool repeatable = false) =>
        new(Guid.NewGuid(), "BTCUSDT", ExchangeType.Binance, SymbolType.Future, type, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, repeatable, false, 2, DashStyle.Solid);

    [Fact]
    public void ASignalLevelFiresOnceWhenThePriceReachesIt()
    {
        var level = Level(PriceLevelType.Signal);

        Assert.Equal(10050, level.PriceLong);
        Assert.False(level.CrossesPrice(10040, 10049));
        Assert.True(level.CrossesPrice(10040, 10050));
        Assert.True(level.CrossesPrice(10070, 10030));
        // Leaving the level is not reaching it; no price before is no cross.
        Assert.False(level.CrossesPrice(10050, 10060));
        Assert.False(level.CrossesPrice(0, 10060));

        var now = DateTime.UtcNow;
        Assert.True(level.TryActivate(now));
        Assert.True(level.IsActivated);
        Assert.False(level.TryActivate(now.AddMinutes(5)));
    }

    [Fact]
    public void ARepeatableLevelFiresAgainAfterAMinuteAndASimpleLevelNever()
    {
        var level = Level(PriceLevelType.Signal, repeatable: true);
        var now = DateTime.UtcNow;

        Assert.True(level.TryActivate(now));
        Assert.False(level.TryActivate(now.AddSeconds(59)));
        Assert.True(level.TryActivate(now.AddSeconds(61)));
        Assert.False(Level(PriceLevelType.Simple).TryActivate(now));
    }

    /// <summary>
    /// Clearing a symbol's simple levels (the chart's and DOM's "remove all") leaves its signal levels
    /// subscribed to the symbol's trades, so they still fire.
    /// </summary>
    [AvaloniaFact]
    public async Task ClearingTheSimpleLevels_KeepsTheSignalLevelsTrades()
    {
        await HeadlessSetup.SignInAsync();
        var symbol = await ExchangeTestKit.StandInSpotAsync("ETHUSDT");
        PriceLevel Of(PriceLevelType type) => new(Guid.NewGuid(), symbol.Name, ExchangeType.Binance, SymbolType.Spot, type, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, false, false, symbol.TickSizeCount, DashStyle.Solid);
        bool Subscribed() => (bool)typeof(PriceLevelsStorage).GetField("_isSubscribedToTrades", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(symbol.PriceLevels)!;
        var signal = Of(PriceLevelType.Signal);
        symbol.PriceLevels.Add(signal);
        symbol.PriceLevels.Add(Of(PriceLevelType.Simple));
        try
        {
            Assert.True(Subscribed());
            symbol.PriceLevels.Clear(PriceLevelType.Simple);
            Assert.True(Subscribed(), "the signal level no longer gets the symbol's trades");
        }
        finally
        {
            symbol.PriceLevels.Remove([signal]);
        }
    }

    /// <summary>
    /// With cloud sync on, each keystroke of a price typed in the levels editor is a level edit
    /// journaled for the cloud; the follow-up of a save of the symbol's levels
    /// (PrepareLocalLevelDeletions, run by ExchangeStorage.SavePendingDrawingsAndLevels) undoes the
    /// sent edits of levels the symbol no longer holds only: a held level keeps its typed price.
    /// </summary>
    [AvaloniaFact]
    public async Task ASaveOfTheLevels_UndoesTheSentEditOfADeletedLevel_AndKeepsTheTypedPriceOfAHeldOne()
    {
        await HeadlessSetup.SignInAsync();
        var config = new BraroroLK().CloudConfig;
        var path = Path.Combine(ProgramCore.SavingManager.SettingsPath, "CloudLevels", config.DeviceLevelSyncPreferenceKey + ".json");
        var symbol = new Symbol("BTCUSDT", ExchangeType.Binance, SymbolType.Future) { TickSize = 0.1m };
        PriceLevel Typed(Guid id, decimal price) => new(id, symbol.Name, symbol.Exchange, symbol.Type, PriceLevelType.Simple, DateTime.UtcNow,
            price, Colors.Red, 1, false, false, 1, DashStyle.Solid);
        var held = Typed(Guid.NewGuid(), 60012m);
        var gone = Guid.NewGuid();
        symbol.PriceLevels.Add(held, isLoading: true, notifyDatabase: false, broadcast: false);
        // The account's journal as the last run left it: each level's first keystroke (6) known
        // to the server, then the edit typed after it, sent.
        var journal = new PriceLevelSyncJournal(path);
        foreach (var id in new[] { held.ID, gone })
        {
            journal.Record(new BraroroPriceLevelConfig(Typed(id, 6m)), false);
            journal.Record(new BraroroPriceLevelConfig(Typed(id, 60012m)), false, isOffline: false);
        }
        try
        {
            // (the journal is taken up on its first use, here a level kept local after a quota)
            await config.KeepLevelLocalAsync(Typed(Guid.NewGuid(), 1m));
            config.PrepareLocalLevelDeletions(symbol)?.Invoke();

            journal = new PriceLevelSyncJournal(path);
            Assert.Equal((60012m, 6m), (journal.Find(held.ID)!.Level.TriggerPrices![0].Price, journal.Find(gone)!.Level.TriggerPrices![0].Price));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A level kept local after a quota refusal (KeepLocalLevelAfterQuotaAsync) leaves another
    /// device's push owner entry for that level in place.
    /// </summary>
    [AvaloniaFact]
    public async Task ALevelKeptLocalAfterAQuota_KeepsAnotherDevicesPushOwner()
    {
        await HeadlessSetup.SignInAsync();
        var config = new BraroroLK().CloudConfig;
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        var journal = new PriceLevelSyncJournal(path);
        var entry = journal.Record(new BraroroPriceLevelConfig(Level(PriceLevelType.Signal)), false);
        var owners = (Dictionary<Guid, string>)typeof(BraroroCloudConfig).GetField("_locallyCreatedLevels", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(config)!;
        owners[entry.Level.Id] = "other device";
        try
        {
            Assert.True(await config.KeepLocalLevelAfterQuotaAsync(journal, entry, 1));
            Assert.Equal("other device", owners[entry.Level.Id]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// An upload refused for holding more levels than the account's signal limit (51 of 50) leaves the
    /// settings' limit warning: the stored count against the limit, as the account's limits summary
    /// writes it, not a connection failure.
    /// </summary>
    [AvaloniaFact]
    public void LevelsOverTheSignalLimit_AreWarnedAsTheStoredCountAgainstTheLimit()
    {
        var config = new BraroroLK().CloudConfig;
        void Set(string field, object value) => typeof(BraroroCloudConfig).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(config, value);
        // What the refused upload records (TryUploadPriceLevelSnapshotAsync) for the account that is current.
        Set("_levelLimitScope", typeof(BraroroCloudConfig).GetMethod("CurrentNetworkScope", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(config, null)!);
        Set("_levelUsage", 51);
        Set("_levelLimit", 50);

        Assert.Equal(string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["SignalStoredLimitFormat"], 51, 50), config.LevelLimitError);
    }
}
