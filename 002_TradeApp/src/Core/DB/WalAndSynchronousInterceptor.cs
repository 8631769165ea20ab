/*
 * Switches each SQLite connection EF Core opens asynchronously to WAL journaling with full sync,
 * and offers a static helper that checkpoints the WAL and puts the database back in DELETE journal
 * mode.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Data.Sqlite;

namespace TradeApp.Core.DB;

internal sealed class WalAndSynchronousInterceptor : DbConnectionInterceptor
{
    public static void ApplyWALAndCleanup(DbConnection connection)
    {
        using DbCommand command = connection.CreateCommand();
        // Checkpointing first copies pending WAL pages into the main file, so the database file is
        // complete before the switch to DELETE; the connection must already be open.
        command.CommandText = $"PRAGMA wal_checkpoint;";
        command.ExecuteNonQuery();

        command.CommandText = $"PRAGMA journal_mode=DELETE;";
        command.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        if (connection is SqliteConnection sqliteConnection) 
        {
            await using SqliteCommand command = sqliteConnection.CreateCommand();

            // để an toàn hon, nhưng đồng thời cung cấp cả về faster
            command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;";

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken).ConfigureAwait(false);
    }
}
