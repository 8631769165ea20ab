using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;

namespace TradeApp.Tests.Core;

/// <summary>
/// The settings databases under the program's data folder: made on a new machine, opened again,
/// and migrated when a database of an older version is opened.
/// </summary>
public sealed class LocalDatabasesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("core-db-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private string PathOf(string file) => Path.Combine(_folder, file);

    private static List<string> AppliedMigrations(DbContext context) => context.Database.GetAppliedMigrations().ToList();

    [Fact]
    public void ANewMachineGetsEveryDatabaseAndKeepsWhatIsSavedInIt()
    {
        using (var general = new AppConfigDBContext(PathOf(AppConfigDBContext.DBFileName)))
        {
            general.GlobalConfig.Add(new DBSettingItem("General.Language", "ru"));
            general.SaveChanges();
            Assert.Equal(["20261109120000_RemoveDuplicateVChartThemes"], AppliedMigrations(general));
        }

        using (var exchanges = new ExchangeDBContext(PathOf(ExchangeDBContext.DBFileName)))
            Assert.Equal(2, AppliedMigrations(exchanges).Count);
        using (new LayoutDBContext(PathOf(LayoutDBContext.DBFileName)))
        using (new HotkeysDBContext(PathOf(HotkeysDBContext.DBFileName)))
        using (new ExchangeProxyDBContext(PathOf("proxies.db")))
        using (new TradingSystemDBContext(PathOf("trading.db")))
        {
        }

        foreach (var file in new[] { "general_config.db", "exchanges.db", "layout.db", "hotkeys.db", "proxies.db", "trading.db" })
            Assert.True(File.Exists(PathOf(file)), file);

        // The next start opens the database that is there.
        using var reopened = new AppConfigDBContext(PathOf(AppConfigDBContext.DBFileName));
        Assert.Equal("ru", reopened.GlobalConfig.Find("General.Language")!.Data);
    }

    [Fact]
    public void AnOlderGeneralDatabaseIsMigratedKeepingTheFirstOfEachTheme()
    {
        var path = PathOf(AppConfigDBContext.DBFileName);
        using (var older = new AppConfigDBContext(path))
        {
            older.VChartThemes.AddRange(new DBUserVChartTheme("a", "Dark"), new DBUserVChartTheme("b", "Light"), new DBUserVChartTheme("c", "Dark"));
            older.SaveChanges();
            // As a version before the migration left it.
            older.Database.ExecuteSqlRaw("DELETE FROM __EFMigrationsHistory");
        }

        using var migrated = new AppConfigDBContext(path);

        Assert.Equal(["a", "b"], migrated.VChartThemes.Select(t => t.ID).OrderBy(id => id).ToList());
        Assert.Single(AppliedMigrations(migrated));
    }

    [Fact]
    public void AMigrationLockLeftByAnEndedProcessDoesNotStopTheNextStart()
    {
        var path = PathOf(ExchangeDBContext.DBFileName);
        using (var ended = new ExchangeDBContext(path))
            // Taken as Migrate takes it, and never released: the process ended holding it.
            ended.Database.GetService<IHistoryRepository>().AcquireDatabaseLock();

        var next = Task.Run(() => new ExchangeDBContext(path).Dispose());
        Assert.True(next.Wait(TimeSpan.FromSeconds(30)), "the next context waits for the lock left behind");
    }
}
