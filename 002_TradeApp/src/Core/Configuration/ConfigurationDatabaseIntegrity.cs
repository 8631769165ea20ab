using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace TradeApp.Core.Configuration
{
    internal static class ConfigurationDatabaseIntegrity
    {
        internal static bool RequiresUnusedPageRepair(string path)
        {
            // Pooling is off so that disposing the connection releases the file handle.
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using SqliteConnection connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return ContainsOnlyUnusedPages(GetIntegrityFailure(connection));
        }

        internal static void ValidateAndRepair(SqliteConnection connection, string path)
        {
            string failure = GetIntegrityFailure(connection);
            // VACUUM rebuilds the file and drops the unused pages; the second check decides
            // whether the database is really damaged.
            if (ContainsOnlyUnusedPages(failure))
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "VACUUM;";
                command.ExecuteNonQuery();
                failure = GetIntegrityFailure(connection);
            }
            if (failure != null)
                throw new InvalidDataException($"The configuration database '{path}' failed its integrity check: {failure}");
        }

        /// <summary>
        /// Returns true only if every line is either the main-database header or "Page N: never
        /// used" with a positive N. For example, "Page 5: never used" passes, but "Page 0: never
        /// used", "Page +5: never used" (NumberStyles.None rejects the sign) or a header alone
        /// return false. Null means no failure, so it also returns false.
        /// </summary>
        internal static bool ContainsOnlyUnusedPages(string failure)
        {
            if (failure == null)
                return false;

            bool hasUnusedPage = false;
            // TrimEntries also strips the carriage return that AppendLine adds on Windows.
            foreach (string line in failure.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (string.Equals(line, "*** in database main ***", StringComparison.Ordinal))
                    continue;
                const string prefix = "Page ";
                const string suffix = ": never used";
                if (!line.StartsWith(prefix, StringComparison.Ordinal) ||
                    !line.EndsWith(suffix, StringComparison.Ordinal) ||
                    !uint.TryParse(line.AsSpan(prefix.Length, line.Length - prefix.Length - suffix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out uint pageNumber) ||
                    pageNumber == 0)
                    return false;
                hasUnusedPage = true;
            }
            return hasUnusedPage;
        }

        private static string GetIntegrityFailure(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            // The argument is the largest Int32, so SQLite reports every error rather than
            // stopping after the default limit.
            command.CommandText = "PRAGMA integrity_check(2147483647);";
            using SqliteDataReader reader = command.ExecuteReader();
            StringBuilder failures = new StringBuilder();
            bool hasResult = false;
            while (reader.Read())
            {
                hasResult = true;
                string line = reader.GetString(0);
                if (!string.Equals(line, "ok", StringComparison.Ordinal))
                    failures.AppendLine(line);
            }
            return !hasResult ? "no result" : failures.Length == 0 ? null : failures.ToString();
        }
    }
}
