/*
 * Keeps a local SQLite store of deals, per-symbol financial results and trades, each row tagged
 * with a connection ID, behind one static connection and one ReaderWriterLockSlim. Initialize must
 * run first: it opens either the supplied connection or a WAL-mode file in the cache folder, then
 * creates the three tables and their indexes if they are absent. Save methods insert single rows,
 * TransferDataFromOldDB bulk-inserts three lists in one transaction, Remove methods delete by
 * connection plus a filter, and Get methods read a connection's rows through ReadConnection. The
 * save, remove and read paths log database exceptions instead of rethrowing them.
 */
using Microsoft.Data.Sqlite;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Cache;

internal static class AccountCache
{
    /// <summary>
    /// Guards _dbAccountConnection and every statement run on it. Inserts, deletes, schema setup
    /// and disposal take the write lock. Reads take the upgradeable read lock, so CheckConnection
    /// can upgrade to the write lock to reopen a closed connection.
    /// </summary>
    private static readonly ReaderWriterLockSlim _locker = new();
    /// <summary>
    /// Null until Initialize assigns it. While it is null, the save and remove methods return
    /// without touching the database, and reads return empty lists.
    /// </summary>
    private static SqliteConnection? _dbAccountConnection;

    private static string GetCachePath()
    {
        // The name is fixed inside the shared cache folder, so every Initialize without a supplied
        // connection opens the same file.
        return Path.Combine(TradeApp.Core.ProgramCore.SavingManager.CachePath, "account.db");
    }

    public static void Initialize(SqliteConnection? connection = null)
    {
        Create(connection);
    }

    public static void Dispose()
    {
        // The write lock makes disposal wait until any running insert, delete or read has released
        // the lock.
        _locker.EnterWriteLock();

        try
        {
            _dbAccountConnection?.Close();
            _dbAccountConnection?.Dispose();
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public static void SaveDeal(IExchangeUserConnection connection, Deal deal, FinancialResult financialResult)
    {
        // Checked before locking: with no connection there is nothing to write, so the lock is
        // never taken.
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        try
        {
            // The deal and its financial result are two separate inserts with no transaction. If
            // the second throws, the deal row stays in place and the error is only logged.
            InsertDeal(new DBDeal(connection, deal));
            InsertFinancialResult(new DBFinancialResult(connection, financialResult));
        }
        catch (Exception ex)
        {
            // Failures such as a duplicate ID on the primary key are logged, not rethrown, so the
            // void return tells callers nothing about whether the rows were saved.
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBSavingAccountError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public static void SaveTrade(IExchangeUserConnection connection, Trade trade)
    {
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        try
        {
            // A trade whose ID already exists violates PK_Trades. The insert throws, the catch
            // below logs it, and the existing row is left unchanged.
            InsertTrade(new DBTrade(connection, trade));
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBSavingAccountError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public static void TransferDataFromOldDB(List<DBDeal> dbDeals, List<DBFinancialResult> dbFinancialResults, List<DBTrade> dbTrades)
    {
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        // Declared outside the try so that both the catch and the finally can reach it; it stays
        // null if BeginTransaction throws.
        SqliteTransaction? transaction = null;
        try
        {
            // Commit runs only if all three bulk inserts finish. On any exception, for example one
            // duplicate ID among thousands of rows, the transaction goes to DBUtility.Rollback
            // instead.
            transaction = _dbAccountConnection.BeginTransaction();

            // The schema has no foreign keys, so the order of these three calls does not matter.
            // Each bulk insert binds its command to this same transaction.
            BulkInsertDeals(dbDeals, transaction);
            BulkInsertFinancialResults(dbFinancialResults, transaction);
            BulkInsertTrades(dbTrades, transaction);

            transaction.Commit();
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBSavingAccountError, ex);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.AccountCache);
        }
        finally
        {
            // Disposing a SqliteTransaction that was never committed also rolls it back, so a
            // failed transfer leaves no partial rows.
            transaction?.Dispose();

            _locker.ExitWriteLock();
        }
    }

    public static void RemoveFinancialResults(IExchangeUserConnection connection)
    {
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        try
        {
            // Deletes every financial result of the connection, whatever the symbol. A connection
            // with no rows deletes nothing and raises no error.
            const string sql = $$"""
                DELETE FROM FinancialResults
                WHERE ConnectionID = :ConnectionID
                """;

            using (SqliteCommand command = new(sql, _dbAccountConnection))
            {
                // IDs are stored as Guid.ToString() text, so the parameter must use the same
                // default format for rows to match.
                command.Parameters.AddWithValue(":ConnectionID", connection.ID.ToString());
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBRemovingAccountError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public static void RemoveTrades(IExchangeUserConnection connection, int symbolHashCode)
    {
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        try
        {
            // Limits the delete to one symbol of one connection; trades for that connection's
            // other symbols stay.
            const string sql = $$"""
                DELETE FROM Trades
                WHERE ConnectionID = :ConnectionID AND SymbolHash = :SymbolHash
                """;

            using (SqliteCommand command = new(sql, _dbAccountConnection))
            {
                command.Parameters.AddWithValue(":ConnectionID", connection.ID.ToString());
                // The hash is bound as invariant-culture text, so a negative hash always carries a
                // plain minus sign. SQLite applies the INTEGER column's affinity to the text
                // before comparing, so it matches numerically.
                command.Parameters.AddWithValue(":SymbolHash", symbolHashCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBRemovingAccountError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public static void RemoveDeals(IExchangeUserConnection connection, DateTime dateTime)
    {
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        try
        {
            // CloseTime holds DateTime.Ticks, and the comparison is <=, so a deal closed exactly
            // at dateTime is removed as well.
            const string sql = $$"""
                DELETE FROM Deals
                WHERE ConnectionID = :ConnectionID AND CloseTime <= :CloseTime
                """;

            using (SqliteCommand command = new(sql, _dbAccountConnection))
            {
                command.Parameters.AddWithValue(":ConnectionID", connection.ID.ToString());
                // Passed as ticks to match how InsertDeal and BulkInsertDeals write CloseTime.
                command.Parameters.AddWithValue(":CloseTime", dateTime.Ticks);
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBRemovingAccountError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    public static void RemoveOldDeals(IExchangeUserConnection connection)
    {
        // The cutoff is local midnight seven days before today, and the current time of day has no
        // effect. A deal closed at 23:00 eight days ago is deleted; one closed at 09:00 six days
        // ago is kept.
        DateTime time = DateTime.Today.AddDays(-7);

        RemoveDeals(connection, time);
    }

    public static IReadOnlyCollection<DBTrade> GetTrades(IExchangeUserConnection connection)
    {
        // Rows come back oldest first by CreateTime. The SELECT lists columns in exactly the order
        // that the reader ordinals below expect.
        const string sql = $$"""
            SELECT ID, ConnectionID, CreateTime, Fee, Price, Quantity, Side, SymbolHash FROM Trades
            WHERE ConnectionID = :ConnectionID
            ORDER BY CreateTime
            """;

        return ReadConnection(connection.ID.ToString(), sql, static reader =>
        {
            List<DBTrade> list = new();
            while (reader.Read())
            {
                // Fields are read by ordinal, so adding or reordering SELECT columns means
                // renumbering these calls. Guid strings and tick counts are turned back into Guid
                // and DateTime values, and Side is cast from its stored integer.
                DBTrade item = new()
                {
                    ID = new Guid(reader.GetString(0)),
                    ConnectionID = new Guid(reader.GetString(1)),
                    CreateTime = new DateTime(reader.GetInt64(2)),
                    Fee = reader.GetDecimal(3),
                    Price = reader.GetInt64(4),
                    Quantity = reader.GetInt64(5),
                    Side = (OrderSide)reader.GetInt32(6),
                    SymbolHash = reader.GetInt32(7)
                };

                list.Add(item);
            }

            return list;
        });
    }

    public static IReadOnlyCollection<DBFinancialResult> GetFinancialResults(IExchangeUserConnection connection)
    {
        // There is no ORDER BY, so the row order is whatever SQLite returns and callers cannot
        // rely on it.
        const string sql = $$"""
            SELECT ID, ConnectionID, Date, Fee, FinRes, SymbolHash FROM FinancialResults
            WHERE ConnectionID = :ConnectionID
            """;

        return ReadConnection(connection.ID.ToString(), sql, static reader =>
        {
            List<DBFinancialResult> list = new();
            while (reader.Read())
            {
                DBFinancialResult item = new()
                {
                    ID = new Guid(reader.GetString(0)),
                    ConnectionID = new Guid(reader.GetString(1)),
                    Date = new DateTime(reader.GetInt64(2)),
                    Fee = reader.GetDecimal(3),
                    FinRes = reader.GetDecimal(4),
                    SymbolHash = reader.GetInt32(5)
                };

                list.Add(item);
            }

            return list;
        });
    }

    public static IReadOnlyCollection<DBDeal> GetDeals(IExchangeUserConnection connection)
    {
        // Sorted by OpenTime, not by CloseTime, which RemoveDeals filters on.
        const string sql = $$"""
            SELECT ID, ClosePrice, CloseTime, ConnectionID, Fee, FinRes, MaxQuantity, OpenPrice, OpenTime, Profit, Side, SymbolHash, TickSizeCount FROM Deals
            WHERE ConnectionID = :ConnectionID
            ORDER BY OpenTime
            """;

        return ReadConnection(connection.ID.ToString(), sql, static reader =>
        {
            List<DBDeal> list = new();
            while (reader.Read())
            {
                // TickSizeCount is the only nullable column. Rows saved with a null value, and
                // rows that already existed when AddColumnIfNotExists added the column, read back
                // as null. Other values are read as 16-bit integers and narrowed to byte.
                DBDeal item = new()
                {
                    ID = new Guid(reader.GetString(0)),
                    ClosePrice = reader.GetInt64(1),
                    CloseTime = new DateTime(reader.GetInt64(2)),
                    ConnectionID = new Guid(reader.GetString(3)),
                    Fee = reader.GetDecimal(4),
                    FinRes = reader.GetDecimal(5),
                    MaxQuantity = reader.GetInt64(6),
                    OpenPrice = reader.GetInt64(7),
                    OpenTime = new DateTime(reader.GetInt64(8)),
                    Profit = reader.GetDecimal(9),
                    Side = (OrderSide)reader.GetInt32(10),
                    SymbolHash = reader.GetInt32(11),
                    TickSizeCount = reader.IsDBNull(12) ? (byte?)null : (byte)reader.GetInt16(12)
                };

                list.Add(item);
            }

            return list;
        });
    }

    private static void Create(SqliteConnection? connection = null)
    {
        string cachePath = GetCachePath();

        // Without a supplied connection, both the existing-file branch and the no-file branch call
        // CreateFromFile. Opening a missing path makes SQLite create the file.
        bool isFile = File.Exists(cachePath);
        bool isConnection = connection is not null;
        if (isConnection == false && isFile)
            CreateFromFile();
        else if (isConnection)
        {
            _dbAccountConnection = connection;
            _dbAccountConnection?.Open();
        }
        else
            CreateFromFile();

        // Schema setup is skipped while the field is null. A connection that exists but failed to
        // open still reaches the commands below, and their errors are logged.
        if (_dbAccountConnection is null)
            return;

        _locker.EnterWriteLock();

        try
        {
            // Every statement uses IF NOT EXISTS, so this can run at each start without changing
            // existing tables, rows or indexes.
            const string sql = $$"""
                CREATE TABLE IF NOT EXISTS Deals (
                    ID TEXT NOT NULL CONSTRAINT PK_Deals PRIMARY KEY,
                    ConnectionID TEXT NOT NULL,
                    SymbolHash INTEGER NOT NULL,
                    OpenTime INTEGER NOT NULL,
                    CloseTime INTEGER NOT NULL,
                    OpenPrice INTEGER NOT NULL,
                    ClosePrice INTEGER NOT NULL,
                    Side INTEGER NOT NULL,
                    MaxQuantity INTEGER NOT NULL,
                    Profit REAL NOT NULL,
                    Fee REAL NOT NULL,
                    FinRes REAL NOT NULL,
                    TickSizeCount INTEGER
                );

                -- Indexes for Deals table
                CREATE INDEX IF NOT EXISTS idx_Deals_ConnectionID ON Deals (ConnectionID);
                CREATE INDEX IF NOT EXISTS idx_Deals_SymbolHash ON Deals (SymbolHash);
                CREATE INDEX IF NOT EXISTS idx_Deals_OpenTime ON Deals (OpenTime);
                CREATE INDEX IF NOT EXISTS idx_Deals_CloseTime ON Deals (CloseTime);
                """;

            using (SqliteCommand command = new(sql, _dbAccountConnection))
            {
                // Microsoft.Data.Sqlite executes each semicolon-separated statement in the text,
                // so this one call creates the table and all four indexes.
                command.ExecuteNonQuery();

                // The same command object is reused, with only its text swapped, for the next
                // table.
                command.CommandText = $$"""
                    CREATE TABLE IF NOT EXISTS FinancialResults (
                        ID TEXT NOT NULL CONSTRAINT PK_FinancialResults PRIMARY KEY,
                        ConnectionID TEXT NOT NULL,
                        SymbolHash INTEGER NOT NULL,
                        Date INTEGER NOT NULL,
                        Fee REAL NOT NULL,
                        FinRes REAL NOT NULL
                    );

                    -- Indexes for FinancialResults table
                    CREATE INDEX IF NOT EXISTS idx_FinancialResults_ConnectionID ON FinancialResults (ConnectionID);
                    CREATE INDEX IF NOT EXISTS idx_FinancialResults_SymbolHash ON FinancialResults (SymbolHash);
                    """;

                command.ExecuteNonQuery();

                command.CommandText = $$"""
                    CREATE TABLE IF NOT EXISTS Trades (
                        ID TEXT NOT NULL CONSTRAINT PK_Trades PRIMARY KEY,
                        ConnectionID TEXT NOT NULL,
                        SymbolHash INTEGER NOT NULL,
                        Price INTEGER NOT NULL,
                        Quantity INTEGER NOT NULL,
                        Fee REAL NOT NULL,
                        Side INTEGER NOT NULL,
                        CreateTime INTEGER NOT NULL
                    );

                    -- Indexes for Trades table
                    CREATE INDEX IF NOT EXISTS idx_Trades_ConnectionID ON Trades (ConnectionID);
                    CREATE INDEX IF NOT EXISTS idx_Trades_SymbolHash ON Trades (SymbolHash);
                    CREATE INDEX IF NOT EXISTS idx_Trades_CreateTime ON Trades (CreateTime);
                    """;

                command.ExecuteNonQuery();

                // CREATE TABLE IF NOT EXISTS leaves an existing Deals table untouched, so a table
                // without TickSizeCount gets the column here. This must run after the Deals
                // CREATE, which guarantees the table exists.
                AddColumnIfNotExists("Deals", "TickSizeCount", "INTEGER");
            }
        }
        catch (Exception ex)
        {
            // Any schema error is logged, and the connection stays assigned.
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBOpenConnectionError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    private static void CreateFromFile()
    {
        string path = GetCachePath();

        // Only Data Source is set, so the default mode opens the file read-write and creates it if
        // it is absent.
        string connectionString = $"Data Source={path};";

        _locker.EnterWriteLock();

        try
        {
            // Assigned before Open, so if Open throws the field still holds the unopened
            // connection, which CheckConnection later tries to reopen.
            _dbAccountConnection = new SqliteConnection(connectionString);
            _dbAccountConnection.Open();

            using (SqliteCommand command = _dbAccountConnection.CreateCommand())
            {
                // Switches the file to write-ahead logging. SQLite stores this mode in the
                // database file, so later opens keep it.
                command.CommandText = "PRAGMA journal_mode=WAL;";
                _ = command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBOpenConnectionError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }
    }

    /// <summary>
    /// Runs one parameterized query for a connection ID and hands the executing reader to
    /// readAction. The upgradeable read lock admits a single such holder and excludes writers, and
    /// it lets CheckConnection upgrade to the write lock. Results are copied into the returned list
    /// only after readAction returns, so an exception partway through reading yields an empty list,
    /// never a partial one.
    /// </summary>
    private static List<T> ReadConnection<T>(string connectionId, string sql, Func<SqliteDataReader, List<T>> readAction)
    {
        // Returned empty when there is no connection, the connection cannot be opened, or reading
        // fails.
        List<T> list = new();

        _locker.EnterUpgradeableReadLock();

        try
        {
            if (CheckConnection() == false)
                return list;

            using SqliteCommand command = new(sql, _dbAccountConnection);
            // :ConnectionID is the only parameter bound, so every query passed in must filter on
            // exactly that placeholder.
            command.Parameters.AddWithValue(":ConnectionID", connectionId);

            using SqliteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
            // The reader was opened with SequentialAccess, and the mappers read columns in
            // ascending ordinal order to match.
            list.AddRange(readAction(reader));
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBLoadingAccountError, ex);
        }
        finally
        {
            _locker.ExitUpgradeableReadLock();
        }

        return list;
    }

    /// <summary>
    /// Returns true when the connection is open, reopening it under the write lock if it exists but
    /// is closed. ReaderWriterLockSlim allows the caller's upgradeable read lock to enter the write
    /// lock here; a plain read lock would throw a recursion exception.
    /// </summary>
    private static bool CheckConnection()
    {
        if (_dbAccountConnection is null)
            return false;
        else if (_dbAccountConnection.State is System.Data.ConnectionState.Open)
            return true;

        _locker.EnterWriteLock();

        try
        {
            if (_dbAccountConnection.State is not System.Data.ConnectionState.Open)
                _dbAccountConnection.Open();

            return true;
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBConnectionOpenError, ex);
        }
        finally
        {
            _locker.ExitWriteLock();
        }

        // Reached only when Open threw. The error is already logged, and ReadConnection returns an
        // empty list for this read.
        return false;
    }

    /// <summary>
    /// Has no lock or transaction of its own and relies on SaveDeal holding the write lock.
    /// Parameters map one to one onto the INSERT column list.
    /// </summary>
    private static void InsertDeal(DBDeal dbDeal)
    {
        const string sql = $$"""
            INSERT INTO Deals (ID, ClosePrice, CloseTime, ConnectionID, Fee, FinRes, MaxQuantity, OpenPrice, OpenTime, Profit, Side, SymbolHash, TickSizeCount)
            VALUES (:ID, :ClosePrice, :CloseTime, :ConnectionID, :Fee, :FinRes, :MaxQuantity, :OpenPrice, :OpenTime, :Profit, :Side, :SymbolHash, :TickSizeCount);
            """;

        using SqliteCommand command = new(sql, _dbAccountConnection);

        command.Parameters.AddWithValue(":ID", dbDeal.ID.ToString());
        command.Parameters.AddWithValue(":ClosePrice", dbDeal.ClosePrice);
        command.Parameters.AddWithValue(":CloseTime", dbDeal.CloseTime.Ticks);
        command.Parameters.AddWithValue(":ConnectionID", dbDeal.ConnectionID.ToString());
        command.Parameters.AddWithValue(":Fee", dbDeal.Fee);
        command.Parameters.AddWithValue(":FinRes", dbDeal.FinRes);
        command.Parameters.AddWithValue(":MaxQuantity", dbDeal.MaxQuantity);
        command.Parameters.AddWithValue(":OpenPrice", dbDeal.OpenPrice);
        command.Parameters.AddWithValue(":OpenTime", dbDeal.OpenTime.Ticks);
        command.Parameters.AddWithValue(":Profit", dbDeal.Profit);
        // Side is an enum bound as its integer value, which the readers cast back to OrderSide.
        command.Parameters.AddWithValue(":Side", dbDeal.Side);
        command.Parameters.AddWithValue(":SymbolHash", dbDeal.SymbolHash);
        // A null TickSizeCount must be bound as DBNull.Value, because Microsoft.Data.Sqlite
        // rejects a parameter whose Value is left null.
        command.Parameters.AddWithValue(":TickSizeCount", (object?)dbDeal.TickSizeCount ?? DBNull.Value);

        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Follows the same pattern as InsertDeal for FinancialResults, with Date stored as ticks.
    /// </summary>
    private static void InsertFinancialResult(DBFinancialResult dbFinancialResult)
    {
        const string sql = $$"""
            INSERT INTO FinancialResults (ID, ConnectionID, Date, Fee, FinRes, SymbolHash)
            VALUES (:ID, :ConnectionID, :Date, :Fee, :FinRes, :SymbolHash);
            """;

        using SqliteCommand command = new(sql, _dbAccountConnection);

        command.Parameters.AddWithValue(":ID", dbFinancialResult.ID.ToString());
        command.Parameters.AddWithValue(":ConnectionID", dbFinancialResult.ConnectionID.ToString());
        command.Parameters.AddWithValue(":Date", dbFinancialResult.Date.Ticks);
        command.Parameters.AddWithValue(":Fee", dbFinancialResult.Fee);
        command.Parameters.AddWithValue(":FinRes", dbFinancialResult.FinRes);
        command.Parameters.AddWithValue(":SymbolHash", dbFinancialResult.SymbolHash);

        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Price and Quantity go into INTEGER columns, and GetTrades reads them back with GetInt64.
    /// </summary>
    private static void InsertTrade(DBTrade dbTrade)
    {
        const string sql = $$"""
            INSERT INTO Trades (ID, ConnectionID, CreateTime, Fee, Price, Quantity, Side, SymbolHash)
            VALUES (:ID, :ConnectionID, :CreateTime, :Fee, :Price, :Quantity, :Side, :SymbolHash);
            """;

        using SqliteCommand command = new(sql, _dbAccountConnection);

        command.Parameters.AddWithValue(":ID", dbTrade.ID.ToString());
        command.Parameters.AddWithValue(":ConnectionID", dbTrade.ConnectionID.ToString());
        command.Parameters.AddWithValue(":CreateTime", dbTrade.CreateTime.Ticks);
        command.Parameters.AddWithValue(":Fee", dbTrade.Fee);
        command.Parameters.AddWithValue(":Price", dbTrade.Price);
        command.Parameters.AddWithValue(":Quantity", dbTrade.Quantity);
        command.Parameters.AddWithValue(":Side", dbTrade.Side);
        command.Parameters.AddWithValue(":SymbolHash", dbTrade.SymbolHash);

        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds one command bound to the caller's transaction and one parameter object per column,
    /// then changes only the values for each row, so no new command or parameter set is created per
    /// insert. An empty list executes nothing.
    /// </summary>
    private static void BulkInsertDeals(List<DBDeal> dbDeals, SqliteTransaction transaction)
    {
        const string sql = $$"""
            INSERT INTO Deals (ID, ClosePrice, CloseTime, ConnectionID, Fee, FinRes, MaxQuantity, OpenPrice, OpenTime, Profit, Side, SymbolHash, TickSizeCount)
            VALUES (:ID, :ClosePrice, :CloseTime, :ConnectionID, :Fee, :FinRes, :MaxQuantity, :OpenPrice, :OpenTime, :Profit, :Side, :SymbolHash, :TickSizeCount);
            """;

        using SqliteCommand command = new(sql, _dbAccountConnection, transaction);

        // An explicit SqliteType fixes each parameter's storage class: Real for the decimal
        // amounts, Text for IDs, and Integer for ticks, prices, quantities, the enum and the hash.
        Dictionary<string, SqliteParameter> parameters = new(StringComparer.Ordinal)
        {
            { ":ID", new(":ID", SqliteType.Text) },
            { ":ClosePrice", new(":ClosePrice", SqliteType.Integer) },
            { ":CloseTime", new(":CloseTime", SqliteType.Integer) },
            { ":ConnectionID", new(":ConnectionID", SqliteType.Text) },
            { ":Fee", new(":Fee", SqliteType.Real) },
            { ":FinRes", new(":FinRes", SqliteType.Real) },
            { ":MaxQuantity", new(":MaxQuantity", SqliteType.Integer) },
            { ":OpenPrice", new(":OpenPrice", SqliteType.Integer) },
            { ":OpenTime", new(":OpenTime", SqliteType.Integer) },
            { ":Profit", new(":Profit", SqliteType.Real) },
            { ":Side", new(":Side", SqliteType.Integer) },
            { ":SymbolHash", new(":SymbolHash", SqliteType.Integer) },
            { ":TickSizeCount", new(":TickSizeCount", SqliteType.Integer) }
        };

        foreach (SqliteParameter parameter in parameters.Values)
            _ = command.Parameters.Add(parameter);

        // An exception on any row propagates to TransferDataFromOldDB, which then abandons the
        // whole transaction.
        foreach (DBDeal dbDeal in dbDeals)
        {
            parameters[":ID"].Value = dbDeal.ID.ToString();
            parameters[":ClosePrice"].Value = dbDeal.ClosePrice;
            parameters[":CloseTime"].Value = dbDeal.CloseTime.Ticks;
            parameters[":ConnectionID"].Value = dbDeal.ConnectionID.ToString();
            parameters[":Fee"].Value = dbDeal.Fee;
            parameters[":FinRes"].Value = dbDeal.FinRes;
            parameters[":MaxQuantity"].Value = dbDeal.MaxQuantity;
            parameters[":OpenPrice"].Value = dbDeal.OpenPrice;
            parameters[":OpenTime"].Value = dbDeal.OpenTime.Ticks;
            parameters[":Profit"].Value = dbDeal.Profit;
            parameters[":Side"].Value = dbDeal.Side;
            parameters[":SymbolHash"].Value = dbDeal.SymbolHash;
            // Null is turned into DBNull.Value here as well; otherwise the previous row's value
            // would not be cleared and the execute would fail.
            parameters[":TickSizeCount"].Value = (object?)dbDeal.TickSizeCount ?? DBNull.Value;

            _ = command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same reusable-parameter scheme as BulkInsertDeals, applied to FinancialResults inside the
    /// caller's transaction.
    /// </summary>
    private static void BulkInsertFinancialResults(List<DBFinancialResult> dbFinancialResults, SqliteTransaction transaction)
    {
        const string sql = $$"""
            INSERT INTO FinancialResults (ID, ConnectionID, Date, Fee, FinRes, SymbolHash)
            VALUES (:ID, :ConnectionID, :Date, :Fee, :FinRes, :SymbolHash);
            """;

        using SqliteCommand command = new(sql, _dbAccountConnection, transaction);

        Dictionary<string, SqliteParameter> parameters = new(StringComparer.Ordinal)
        {
            { ":ID", new(":ID", SqliteType.Text) },
            { ":ConnectionID", new(":ConnectionID", SqliteType.Text) },
            { ":Date", new(":Date", SqliteType.Integer) },
            { ":Fee", new(":Fee", SqliteType.Real) },
            { ":FinRes", new(":FinRes", SqliteType.Real) },
            { ":SymbolHash", new(":SymbolHash", SqliteType.Integer) }
        };

        foreach (SqliteParameter parameter in parameters.Values)
            _ = command.Parameters.Add(parameter);

        foreach (DBFinancialResult dbFinancialResult in dbFinancialResults)
        {
            parameters[":ID"].Value = dbFinancialResult.ID.ToString();
            parameters[":ConnectionID"].Value = dbFinancialResult.ConnectionID.ToString();
            parameters[":Date"].Value = dbFinancialResult.Date.Ticks;
            parameters[":Fee"].Value = dbFinancialResult.Fee;
            parameters[":FinRes"].Value = dbFinancialResult.FinRes;
            parameters[":SymbolHash"].Value = dbFinancialResult.SymbolHash;

            _ = command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same reusable-parameter scheme as BulkInsertDeals, applied to Trades inside the caller's
    /// transaction.
    /// </summary>
    private static void BulkInsertTrades(List<DBTrade> dbTrades, SqliteTransaction transaction)
    {
        const string sql = $$"""
            INSERT INTO Trades (ID, ConnectionID, CreateTime, Fee, Price, Quantity, Side, SymbolHash)
            VALUES (:ID, :ConnectionID, :CreateTime, :Fee, :Price, :Quantity, :Side, :SymbolHash);
            """;

        using SqliteCommand command = new(sql, _dbAccountConnection, transaction);

        Dictionary<string, SqliteParameter> parameters = new(StringComparer.Ordinal)
        {
            { ":ID", new(":ID", SqliteType.Text) },
            { ":ConnectionID", new(":ConnectionID", SqliteType.Text) },
            { ":CreateTime", new(":CreateTime", SqliteType.Integer) },
            { ":Fee", new(":Fee", SqliteType.Real) },
            { ":Price", new(":Price", SqliteType.Integer) },
            { ":Quantity", new(":Quantity", SqliteType.Integer) },
            { ":Side", new(":Side", SqliteType.Integer) },
            { ":SymbolHash", new(":SymbolHash", SqliteType.Integer) }
        };

        foreach (SqliteParameter parameter in parameters.Values)
            _ = command.Parameters.Add(parameter);

        foreach (DBTrade dbTrade in dbTrades)
        {
            parameters[":ID"].Value = dbTrade.ID.ToString();
            parameters[":ConnectionID"].Value = dbTrade.ConnectionID.ToString();
            parameters[":CreateTime"].Value = dbTrade.CreateTime.Ticks;
            parameters[":Fee"].Value = dbTrade.Fee;
            parameters[":Price"].Value = dbTrade.Price;
            parameters[":Quantity"].Value = dbTrade.Quantity;
            parameters[":Side"].Value = dbTrade.Side;
            parameters[":SymbolHash"].Value = dbTrade.SymbolHash;

            _ = command.ExecuteNonQuery();
        }
    }

    private static void AddColumnIfNotExists(string tableName, string columnName, string columnType)
    {
        try
        {
            using SqliteCommand checkColumnCommand = new($"PRAGMA table_info({tableName});", _dbAccountConnection);

            using SqliteDataReader reader = checkColumnCommand.ExecuteReader();
            bool columnExists = false;

            while (reader.Read())
                if (reader.GetString(1).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    columnExists = true;
                    break;
                }

            reader.Close();

            if (columnExists == false)
            {
                using SqliteCommand addColumnCommand = new($"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType};", _dbAccountConnection);

                _ = addColumnCommand.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so Create completes and releases its lock
            // normally.
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.DBOpenConnectionError, ex);
        }
    }
}
