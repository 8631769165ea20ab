using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Utils;

internal static class DBUtility
{
    /// <summary>
    /// A database that has tables is migrated. A new one (on a new machine) is made from the
    /// current model, and every migration is recorded as applied: the first migrations of these
    /// databases are not part of the program, the later ones start from their schema.
    /// </summary>
    internal static void CreateOrMigrate(this DatabaseFacade database)
    {
        var creator = database.GetService<IRelationalDatabaseCreator>();
        if (creator.Exists() && creator.HasTables())
        {
            // Migrate takes the migration lock (a row in the file that an ended process leaves behind).
            if (database.GetPendingMigrations().Any())
                database.Migrate();
            return;
        }

        if (!creator.Exists())
            creator.Create();
        creator.CreateTables();
        var history = database.GetService<IHistoryRepository>();
        database.ExecuteSqlRaw(history.GetCreateIfNotExistsScript());
        foreach (var migration in database.GetMigrations())
            database.ExecuteSqlRaw(history.GetInsertScript(new HistoryRow(migration, ProductInfo.GetVersion())));
    }

    /// <summary>
    /// Возвращает все изменения, выполненные для базы данных в транзакции
    /// </summary>
    /// <param name="transaction"></param>
    /// <param name="type"></param>
    internal static void Rollback(SqliteTransaction transaction, RollbackType type)
    {
        // Rolls back only while the connection is still open. A null or closed transaction is
        // ignored silently.
        if (transaction != null && transaction.Connection != null && transaction.Connection.State == ConnectionState.Open)
            try { transaction.Rollback(); }
            catch (SqliteException ex) { ProgramCore.LogManager.Logging(AppNotification.RollbackException, type, ex); }
    } // Rollback

    internal static void Rollback(IDbContextTransaction transaction, RollbackType type)
    {
        // Requires the underlying DbTransaction to still have a connection. Its state is not
        // checked here.
        if (transaction != null && transaction.GetDbTransaction()?.Connection != null)
            try { transaction.Rollback(); }
            catch (SqliteException ex) { ProgramCore.LogManager.Logging(AppNotification.RollbackException, type, ex); }
    } // Rollback

    /// <summary>
    /// Identifies which component asked for the rollback, so the log entry shows where it failed.
    /// </summary>
    internal enum RollbackType
    {
        KlinesCache = 0,
        TradingSystem = 1,
        ExchangeStorage = 2,
        HotkeysManager = 3,
        Layout = 4,
        ConfigManager = 5,
        DBTradeCache = 6,
        MemoryTradeCache = 7,
        AccountCache = 8
    } // RollbackType
}
