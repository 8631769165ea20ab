/*
 * Reads the sign-in settings of a crypto profile — auto-login, the working domain and an optional
 * proxy — from read-only SQLite databases under the profile's authorization settings path. When
 * the source root is null, or general_config.db is missing, it returns defaults taken from the
 * bootstrap value. A proxy identifier is looked up in proxies.db, and an identifier that is set
 * but matches no row throws. The returned object owns the proxy and disposes it.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.IO;
using TradeApp.TradingSystem.Exchanges;

namespace TradeApp.Core.Configuration
{
    internal sealed class CryptoAuthorizationSettings : IDisposable
    {
        private CryptoAuthorizationSettings(bool autoLogin, string workingDomain, ExchangeProxy proxy)
        {
            AutoLogin = autoLogin;
            WorkingDomain = workingDomain;
            Proxy = proxy;
        }
        internal bool AutoLogin { get; }
        internal string WorkingDomain { get; }
        internal ExchangeProxy Proxy { get; }
        public void Dispose() => Proxy?.Dispose();

        /// <summary>
        /// The startup operation is applied only after sign-in, so sign-in uses the stored settings
        /// of the prepared profile (null when it has none).
        /// </summary>
        internal static CryptoAuthorizationSettings ReadForStartup(string sourceRoot, bool? bootstrapAutoLogin, CryptoProfileOperation operation)
            => Read(sourceRoot, bootstrapAutoLogin);

        /// <summary>
        /// Auto-login falls back to bootstrapAutoLogin, or to true when that is null, whenever no
        /// stored value parses; the working domain and proxy are then null.
        /// </summary>
        internal static CryptoAuthorizationSettings Read(string sourceRoot, bool? bootstrapAutoLogin = null)
        {
            if (sourceRoot is null)
                return new CryptoAuthorizationSettings(bootstrapAutoLogin ?? true, null, null);
            string deploymentDataPath = CryptoProfileFileOperations.GetAuthorizationSettingsPath(sourceRoot);
            string localDeploymentDataPath = deploymentDataPath;
            string databasePath = Path.Combine(localDeploymentDataPath, "general_config.db");
            if (!File.Exists(databasePath))
                return new CryptoAuthorizationSettings(bootstrapAutoLogin ?? true, null, null);

            using SqliteConnection connection = OpenReadOnlyConnection(databasePath);
            // bool.TryParse accepts "True" or "false" in any casing; a missing row or any other
            // text uses the fallback.
            bool autoLogin = bool.TryParse(ReadConfigurationValue(connection, "GeneralConfig.AutoLogin"), out bool storedAutoLogin)
                ? storedAutoLogin
                : bootstrapAutoLogin ?? true;
            string workingDomain = ReadConfigurationValue(connection, "GeneralConfig.LastWorkingBraroroApiDomain");
            string proxyIdentifier = ReadConfigurationValue(connection, "GeneralConfig.ProxyLkId");
            ExchangeProxy proxy = null;
            if (!string.IsNullOrWhiteSpace(proxyIdentifier))
            {
                using SqliteConnection proxyConnection = OpenReadOnlyConnection(Path.Combine(deploymentDataPath, "proxies.db"));
                using SqliteCommand command = proxyConnection.CreateCommand();
                // A GUID identifier is matched case-insensitively on ID. Guid.ToString gives the
                // lowercase hyphenated form, and lower(ID) makes stored uppercase IDs match as
                // well. Any other identifier must equal Host exactly.
                bool isGuid = Guid.TryParse(proxyIdentifier, out Guid guid);
                command.CommandText = isGuid ? """
                    SELECT ID, Title, Host, Port, Login, PasswordEncrypted, CreationDate FROM Proxies
                    WHERE lower(ID) = lower($id)
                    """ : """
                    SELECT ID, Title, Host, Port, Login, PasswordEncrypted, CreationDate FROM Proxies
                    WHERE Host = $id COLLATE BINARY
                    """;
                command.Parameters.AddWithValue("$id", isGuid ? guid.ToString() : proxyIdentifier);
                using SqliteDataReader proxyReader = command.ExecuteReader();
                // Only the first matching row is used. Nullable login and password columns become
                // null, and the creation date is parsed with the invariant culture.
                if (proxyReader.Read())
                    proxy = new ExchangeProxy(
                        Guid.Parse(proxyReader.GetString(0)),
                        proxyReader.GetString(1),
                        proxyReader.GetString(2),
                        proxyReader.GetInt32(3),
                        proxyReader.IsDBNull(4) ? null : proxyReader.GetString(4),
                        proxyReader.IsDBNull(5) ? null : proxyReader.GetString(5),
                        DateTime.Parse(proxyReader.GetString(6), CultureInfo.InvariantCulture));
                else
                    throw new InvalidDataException("The configured LK proxy was not found.");
            }
            return new CryptoAuthorizationSettings(autoLogin, workingDomain, proxy);
        }

        /// <summary>
        /// Returns null when no row has the identifier or when the stored Data is not text.
        /// </summary>
        private static string ReadConfigurationValue(SqliteConnection connection, string identifier)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Data FROM GlobalConfig WHERE ID = $id";
            command.Parameters.AddWithValue("$id", identifier);
            return command.ExecuteScalar() as string;
        }

        private static SqliteConnection OpenReadOnlyConnection(string databasePath)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            // If Open fails, the connection is disposed before the exception goes on, so nothing
            // leaks. In read-only mode a missing file cannot be created and makes Open fail.
            SqliteConnection connection = new SqliteConnection(builder.ToString());
            try { connection.Open(); return connection; }
            catch { connection.Dispose(); throw; }
        }
    }
}
