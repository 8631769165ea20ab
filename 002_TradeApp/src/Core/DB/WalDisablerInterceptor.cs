using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Data.Sqlite;

namespace TradeApp.Core.DB;

/// <summary>
/// Turns journaling off for SQLite connections, so writes have no rollback journal. A crash or
/// failed transaction mid-write can then leave the file inconsistent. Non-SQLite connections go
/// straight to the base.
/// </summary>
internal sealed class WalDisablerInterceptor : DbConnectionInterceptor
{
    public override async ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        if (connection is SqliteConnection sqliteConnection) 
        {
            await sqliteConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = sqliteConnection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=OFF;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return InterceptionResult.Suppress();
        }

        return await base.ConnectionOpeningAsync(connection, eventData, result, cancellationToken).ConfigureAwait(false);
    }
}
