/*
 * Rebuilds a damaged SQLite file by copying each user table's schema and rows into a fresh sibling
 * file, checking that copy, and moving it over the original path. It also wipes the settings
 * folder's general config database, plus any other damaged databases and their companion files.
 * Recover flushes the write-ahead log before reading, writes everything in one transaction, and
 * reports success only through its return value and log entries. CheckIntegrity is used by both
 * the rebuild and the wipe. ExchangeMigrationContext carries a database path through an async flow
 * so code running inside its scope can read FilePath.
 */
using Microsoft.Data.Sqlite;
using static TradeApp.Core.ProgramCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TradeApp.Models.Notification;

namespace TradeApp.Core.DB;

public static class DatabaseRecovery
{
    /// <summary>
    /// Pooling is off so the file handle is released on dispose, which lets callers delete or move
    /// the file right after. Returns true only when the first integrity_check result is "ok"; other
    /// text, a null result or any exception gives false.
    /// </summary>
    public static bool CheckIntegrity(string filePath)
    {
        try
        {
            using var conn = new SqliteConnection("Data Source=" + filePath + ";Pooling=False;");
            conn.Open();

            using var cmd = new SqliteCommand("PRAGMA integrity_check;", conn);
            return cmd.ExecuteScalar()?.ToString()?.Equals("ok", StringComparison.OrdinalIgnoreCase) ?? false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true once the rebuilt file has replaced the original. If the copy fails its
    /// integrity check, it returns false without deleting the original, and the _recovered file
    /// stays. Any exception is logged and turned into false. For "trades.db" the working copy is
    /// "trades_recovered.db" in the same folder.
    /// </summary>
    public static bool Recover(string dirPath, string corruptedDBFileName)
    {
        LogManager.Logging(AppNotification.DBRecovering, corruptedDBFileName);
        try
        {
            string corruptedDBPath = Path.Combine(dirPath, corruptedDBFileName);
            string recoveredDBPath = Path.Combine(
                dirPath,
                Path.GetFileNameWithoutExtension(corruptedDBFileName) + "_recovered.db");

            // Удаляем результат предыдущего восстановления
            File.Delete(recoveredDBPath);

            // Сбрасываем WAL
            using (var conn = new SqliteConnection("Data Source=" + corruptedDBPath + ";Pooling=False;"))
            {
                conn.Open();
                // The checkpoint moves committed pages from the -wal file into the main file, so
                // the second connection below reads all data. Switching to DELETE journal mode
                // afterwards is why the -wal file can be removed after the swap.
                using var cmd = new SqliteCommand("PRAGMA wal_checkpoint;", conn);
                cmd.ExecuteNonQuery();
                cmd.CommandText = "PRAGMA journal_mode=DELETE;";
                cmd.ExecuteNonQuery();
            }

            // Создание нового БД и перенос данных
            using (var configStorage = new SqliteConnection("Data Source=" + recoveredDBPath + ";Pooling=False;"))
            using (var removingStorage = new SqliteConnection("Data Source=" + corruptedDBPath + ";Pooling=False;"))
            {
                configStorage.Open();
                removingStorage.Open();

                // Every created table and inserted row goes into one transaction on the new file,
                // so a failure rolls back the partial copy. The exception is then rethrown to the
                // outer handler, which logs it and returns false.
                using var tr = configStorage.BeginTransaction();
                try
                {
                    string[] tableNames = GetAllTableName(removingStorage);
                    foreach (string tableName in tableNames)
                    {
                        // sqlite_sequence is internal to SQLite and cannot be created by a CREATE
                        // statement; SQLite recreates it for AUTOINCREMENT tables. The EF
                        // migration history table is skipped, so the recovered file has none.
                        if (tableName is "__EFMigrationsHistory" or "sqlite_sequence")
                            continue;

                        // Создание таблицы
                        using var cmdConfig = new SqliteCommand(GetCreateTableCommandText(removingStorage, tableName), configStorage, tr);
                        // The stored CREATE TABLE text is replayed as is, so column types and
                        // constraints carry over. Only objects of type table are listed, so
                        // indexes, views and triggers are not recreated.
                        cmdConfig.ExecuteNonQuery();

                        // Перенос данных
                        TransferData(tableName, removingStorage, configStorage);
                    }
                    tr.Commit();
                }
                catch
                {
                    tr.Rollback();
                    throw;
                }
            }

            // Проверка целостности нового БД
            if (!CheckIntegrity(recoveredDBPath))
                return false;

            // Перезапись БД
            File.Delete(corruptedDBPath);
            string corruptedWalPath = corruptedDBPath + "-wal";
            if (File.Exists(corruptedWalPath))
                File.Delete(corruptedWalPath);
            File.Move(recoveredDBPath, corruptedDBPath);

            LogManager.Logging(AppNotification.DBRecovered);
            return true;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.DBRecoveringFailed, ex);
            return false;
        }
    }

    /// <summary>
    /// Удаляет БД конфигурации приложения и повреждённые БД в папке настроек
    /// (кроме layout.db) вместе с сопутствующими файлами.
    /// </summary>
    internal static void HandleAppConfigCorruption()
    {
        // Targets are collected first and deleted afterwards, so integrity checks run while every
        // file still exists. The HashSet deletes each path once, even when it is queued twice.
        string appConfigDBPath = Path.Combine(SavingManager.SettingsPath, "general_config.db");
        var allFilePaths = Directory.GetFiles(SavingManager.SettingsPath);
        var filesToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // БД конфигурации удаляется без проверки целостности
        TryDelete(appConfigDBPath, allFilePaths, filesToDelete);

        // Each other .db file is opened and checked. Files ending in general_config.db are already
        // queued, and files ending in layout.db are kept whatever their state.
        foreach (string filePath in allFilePaths
            .Where(f => f.EndsWith(".db", StringComparison.OrdinalIgnoreCase)))
        {
            if (filePath.EndsWith("general_config.db", StringComparison.OrdinalIgnoreCase)
                || filePath.EndsWith("layout.db", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!CheckIntegrity(filePath))
                TryDelete(filePath, allFilePaths, filesToDelete);
        }

        foreach (string filePath in filesToDelete)
        {
            // A failed deletion is logged and the loop moves on, so one locked file does not block
            // the rest.
            try { File.Delete(filePath); }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.FileDeletionError, ex);
            }
        }
    }


    /// <summary>
    /// Includes internal tables such as sqlite_sequence; the caller filters those out.
    /// </summary>
    private static string[] GetAllTableName(SqliteConnection connection)
    {
        var tableNames = new List<string>();
        const string query = "SELECT name FROM sqlite_master WHERE type='table';";
        using (var command = new SqliteCommand(query, connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                tableNames.Add(reader.GetString(0));
            }
        }
        return tableNames.ToArray();
    }

    private static void TransferData(string tableName, SqliteConnection removingStorage, SqliteConnection configStorage)
    {
        using (var transferCommand = new SqliteCommand($"SELECT * FROM {QuoteIdentifier(tableName)};", removingStorage))
        using (var transferCommandReader = transferCommand.ExecuteReader())
        using (var insertCommandConfig = configStorage.CreateCommand())
        {
            string[] columnNames = Enumerable.Range(0, transferCommandReader.FieldCount)
                .Select(transferCommandReader.GetName).ToArray();
            while (transferCommandReader.Read())
            {
                var columnReferences = new List<string>();
                for (int refIndex = 0; refIndex < columnNames.Length; refIndex++)
                {
                    string columnRef = $"@param{refIndex}";
                    columnReferences.Add(columnRef);
                    insertCommandConfig.Parameters.AddWithValue(
                        columnRef,
                        transferCommandReader.GetValue(refIndex));
                }
                insertCommandConfig.CommandText = $"INSERT INTO {QuoteIdentifier(tableName)} ({string.Join(',', columnNames.Select(QuoteIdentifier))}) VALUES ({string.Join(',', columnReferences)});";
                insertCommandConfig.ExecuteNonQuery();
                insertCommandConfig.Parameters.Clear();
            }
        }
    }

    /// <summary>
    /// Doubles any inner quotes and wraps the name in double quotes, so a"b becomes "a""b", and
    /// names with spaces or keywords stay valid.
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Returns string.Empty when no table of that name exists.
    /// </summary>
    private static string GetCreateTableCommandText(SqliteConnection connection, string tableName)
    {
        string createCommandText = string.Empty;
        const string query = "SELECT sql FROM sqlite_master WHERE type='table' AND name=@name;";
        using (var command = new SqliteCommand(query, connection))
        {
            command.Parameters.AddWithValue("@name", tableName);
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    createCommandText = reader.GetString(0);
                }
            }
        }
        return createCommandText;
    }

    /// <summary>
    /// Queues the target and every listed file whose name starts with the target's name, ignoring
    /// case. For general_config.db this also takes general_config.db-wal and general_config.db-shm
    /// when they are listed.
    /// </summary>
    private static void TryDelete(string targetFilePath, string[] allFilePaths, HashSet<string> filesToDelete)
    {
        filesToDelete.Add(targetFilePath);
        string targetBaseName = Path.GetFileName(targetFilePath);
        foreach (string filePath in allFilePaths)
        {
            string? fileName = Path.GetFileName(filePath);
            if (fileName is not null &&
                fileName.StartsWith(targetBaseName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(filePath, targetFilePath, StringComparison.Ordinal))
            {
                filesToDelete.Add(filePath);
            }
        }
    }
}

/// <summary>
/// Связывает жизненный цикл асинхронного контекста EF Core с одним файлом БД,
/// чтобы сервисные команды выбирали ветку миграции без временных событий.
/// </summary>
internal sealed class ExchangeMigrationContext : IDisposable
{
    /// <summary>
    /// AsyncLocal keeps one value per async flow and carries it across awaits, so operations on
    /// different files in parallel flows each see their own path.
    /// </summary>
    private static readonly AsyncLocal<string?> current = new();
    private readonly string? previousFilePath;
    private bool isDisposed;

    /// <summary>
    /// Saves the active path before installing the new one, so scopes can nest. Dispose restores
    /// the saved value, so nested scopes must be disposed in reverse order of creation.
    /// </summary>
    internal ExchangeMigrationContext(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        previousFilePath = current.Value;
        current.Value = filePath;
    }

    internal static string FilePath
    {
        get => current.Value ??
            throw new InvalidOperationException("Exchange migrations require their owning database context.");
    }

    public void Dispose()
    {
        // The flag keeps a second Dispose from overwriting a path set by a later scope.
        if (isDisposed) return;
        current.Value = previousFilePath;
        isDisposed = true;
    }
}
