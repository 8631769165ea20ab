using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Data.Sqlite;

namespace TradeApp.Core.DB;

/// <summary>
/// Switches SQLite connections to write-ahead logging, which lets readers continue while a writer
/// commits. The mode persists in the database file, and it is requested again on every open.
/// </summary>
internal sealed class WalEnablerInterceptor : DbConnectionInterceptor
{
    public override async ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        if (connection is SqliteConnection sqliteConnection) 
        {
            await sqliteConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = sqliteConnection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL;";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return InterceptionResult.Suppress();
        }

        return await base.ConnectionOpeningAsync(connection, eventData, result, cancellationToken).ConfigureAwait(false);
    }
}
