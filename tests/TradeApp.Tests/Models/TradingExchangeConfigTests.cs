using Braroro.Enums;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TradeApp.Models.Configuration;

namespace TradeApp.Tests.Models;

/// <summary>
/// An exchange's order settings through the settings rows (DBSettingItem) of an SQLite database,
/// the form the program saves them in.
/// </summary>
public sealed class TradingExchangeConfigTests : IDisposable
{
    /// <summary>
    /// Maps only the settings rows. Every context uses the one open connection, so all of them see
    /// the same in-memory database.
    /// </summary>
    private sealed class SettingsContext(SqliteConnection connection) : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite(connection);
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<DBSettingItem>();
    }

    /// <summary>
    /// An in-memory SQLite database lives only while this connection stays open. xUnit builds a new
    /// instance per test, so each test starts empty.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public TradingExchangeConfigTests()
    {
        _connection.Open();
        using var context = new SettingsContext(_connection);
        context.Database.EnsureCreated();
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// A fresh context per write, so a later load reads from the database and not from tracked
    /// entities.
    /// </summary>
    private void Store(Action<DbContext> write)
    {
        using var context = new SettingsContext(_connection);
        write(context);
        context.SaveChanges();
    }

    private TradingExchangeConfig Load(ExchangeType exchange)
    {
        using var context = new SettingsContext(_connection);
        var config = new TradingExchangeConfig(exchange);
        config.LoadFromDB(context);
        return config;
    }

    [Fact]
    public void SavedSettingsLoadBackForEachSymbolType()
    {
        var saved = new TradingExchangeConfig(ExchangeType.Bybit);
        saved.SpotSettings.StopSlippage = 0.25m;
        saved.SpotSettings.StopSlippageMode = SlippageMode.Ticks;
        saved.SpotSettings.AutoTake = 1.5m;
        saved.SpotSettings.AutoTakeMode = AutoTakeStopMode.Money;
        saved.FuturesSettings.TriggerSlippage = 3m;
        saved.FuturesSettings.AutoStop = 12.75m;
        saved.FuturesSettings.AutoStopMode = AutoTakeStopMode.Ticks;
        Store(saved.SaveToDB);

        var loaded = Load(ExchangeType.Bybit);

        Assert.Equal((0.25m, SlippageMode.Ticks, 1.5m, AutoTakeStopMode.Money),
            (loaded.SpotSettings.StopSlippage, loaded.SpotSettings.StopSlippageMode, loaded.SpotSettings.AutoTake, loaded.SpotSettings.AutoTakeMode));
        // Values never set load as 0, and modes never set load as Percent.
        Assert.Equal((0m, 3m, 12.75m, AutoTakeStopMode.Ticks, AutoTakeStopMode.Percent),
            (loaded.FuturesSettings.StopSlippage, loaded.FuturesSettings.TriggerSlippage, loaded.FuturesSettings.AutoStop,
             loaded.FuturesSettings.AutoStopMode, loaded.FuturesSettings.AutoTakeMode));
        // Rows are keyed by exchange: another exchange finds none of them.
        Assert.Equal(0m, Load(ExchangeType.OKX).FuturesSettings.AutoStop);
    }

    [Fact]
    public void OlderKeysStillLoadAndUnknownModesFallBackToPercent()
    {
        // The old names StopPercent and TriggerPercent have to land in StopSlippage and
        // TriggerSlippage. Keys without a symbol type are shared.
        Store(context => context.AddRange(
            new DBSettingItem("TradingExchangeConfig.Binance.Spot.StopPercent", "0.5"),
            new DBSettingItem("TradingExchangeConfig.Binance.TriggerPercent", "1.25"),
            new DBSettingItem("TradingExchangeConfig.Binance.AutoStop", "2"),
            new DBSettingItem("TradingExchangeConfig.Binance.AutoStopMode", "Money"),
            new DBSettingItem("TradingExchangeConfig.Binance.Future.AutoStop", "4"),
            new DBSettingItem("TradingExchangeConfig.Binance.Future.StopSlippageMode", "NoSuchMode")));

        var loaded = Load(ExchangeType.Binance);

        // The per-type key wins over the shared one; a shared key seeds both symbol types.
        Assert.Equal((0.5m, 1.25m, 2m, AutoTakeStopMode.Money),
            (loaded.SpotSettings.StopSlippage, loaded.SpotSettings.TriggerSlippage, loaded.SpotSettings.AutoStop, loaded.SpotSettings.AutoStopMode));
        // The Spot-only StopPercent does not reach futures. The Future AutoStop of 4 overrides the
        // shared 2, and the unknown mode name falls back to Percent.
        Assert.Equal((0m, 1.25m, 4m, SlippageMode.Percent),
            (loaded.FuturesSettings.StopSlippage, loaded.FuturesSettings.TriggerSlippage, loaded.FuturesSettings.AutoStop, loaded.FuturesSettings.StopSlippageMode));
    }

    [Fact]
#pragma warning disable CS0618 // the old auto take/stop settings are read only to move them into the new config
    public void OldAutoTakeStopRowsMoveIntoTheTradingConfigOnlyWhenSet()
    {
        var untouched = new TradingExchangeConfig(ExchangeType.Kucoin);
        using (var context = new SettingsContext(_connection))
            Assert.False(new GlobalAutoTakeStop(ExchangeType.Kucoin).OldLoadFromDB(context, untouched));
        Assert.Equal((0m, AutoTakeStopMode.Percent), (untouched.SpotSettings.AutoTake, untouched.SpotSettings.AutoTakeMode));

        Store(context => context.AddRange(
            new DBSettingItem("GlobalAutoTakeStop.Kucoin.Future.AutoTake", "3"),
            new DBSettingItem("GlobalAutoTakeStop.Kucoin.Future.AutoTakeMode", "Ticks"),
            new DBSettingItem("GlobalAutoTakeStop.Kucoin.AutoStop", "1.5")));

        var migrated = new TradingExchangeConfig(ExchangeType.Kucoin);
        using (var context = new SettingsContext(_connection))
            Assert.True(new GlobalAutoTakeStop(ExchangeType.Kucoin).OldLoadFromDB(context, migrated));

        // Future rows reach futures only; the shared AutoStop reaches both types.
        Assert.Equal((3m, AutoTakeStopMode.Ticks, 1.5m), (migrated.FuturesSettings.AutoTake, migrated.FuturesSettings.AutoTakeMode, migrated.FuturesSettings.AutoStop));
        Assert.Equal((0m, 1.5m), (migrated.SpotSettings.AutoTake, migrated.SpotSettings.AutoStop));
    }
#pragma warning restore CS0618
}
