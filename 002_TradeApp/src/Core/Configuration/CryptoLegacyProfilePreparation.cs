/*
 * Prepares a content directory's settings profile for use. If a backup folder exists and no marker
 * says it was restored, the backup is first copied into Settings, so that every later step works
 * on the restored files. Two legacy database files are then copied to their runtime names, a
 * DbContext is built and disposed for each database that exists, and the credentials file is
 * re-encrypted. Last, each database is checkpointed into a single file. Version is a SHA-256 hex
 * digest over a fixed tag and the sorted migration ids, so it changes whenever the set of
 * migrations changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.Credentials;

namespace TradeApp.Core.Configuration;

internal static class CryptoLegacyProfilePreparation
{
    /// <summary>
    /// Computed once, when the type is first used, and then cached for the process.
    /// </summary>
    internal static string Version { get; } = ComputePackageVersion();

    internal static void Prepare(string content)
    {
        RestoreBackupIfRequired(content);
        var profile = Path.Combine(content, "Settings");
        // The copy runs before the contexts below open layout.db and exchanges.db, so the runtime
        // copies hold the files as they were before those contexts touched them.
        MigrateLegacyFile(profile, "layout.db", "layoutTV.db");
        MigrateLegacyFile(profile, "exchanges.db", "exchanges65.db");

        try
        {
            WithProfileMigration(profile, "general_config.db", path => new AppConfigDBContext(path));
            WithProfileMigration(profile, "layout.db", path => new LayoutDBContext(path));
            WithProfileMigration(profile, "hotkeys.db", path => new HotkeysDBContext(path));
            WithProfileMigration(profile, "proxies.db", path => new ExchangeProxyDBContext(path));
            WithProfileMigration(profile, "exchanges.db", path => new ExchangeDBContext(path));
            WithProfileMigration(profile, "trading.db", path => new TradingSystemDBContext(path));
        }
        finally
        {
            // Runs even when a context throws, so that pooled connections release their file
            // handles before the checkpoint step reopens the files.
            SqliteConnection.ClearAllPools();
        }

        MigrateAccountCredentials(content);
        foreach (var path in CryptoLegacyMigration.GetDatabasePaths(content))
        {
            var filename = Path.GetFileName(path);
            // These two files are left in whatever journal mode they already have.
            if (filename is "account.db" or "layoutTV.db")
                continue;

            // With pooling off, disposing the connection closes the file at once. ReadWrite mode
            // makes Open throw on a missing file instead of creating an empty database.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // TRUNCATE moves the WAL contents into the main file and empties the WAL. DELETE
            // journal mode then keeps each database as one self-contained file.
            command.CommandText =
                "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;";
            command.ExecuteNonQuery();
        }
    }

    private static string ComputePackageVersion()
    {
        // Ordinal sorting makes the digest independent of the order in which reflection returns
        // the types.
        var migrationIds = typeof(CryptoLegacyProfilePreparation).Assembly
            .GetTypes()
            .Where(type => typeof(Migration).IsAssignableFrom(type))
            .Select(type => type.GetCustomAttribute<MigrationAttribute>()?.Id)
            .Where(id => id is not null)
            .Order(StringComparer.Ordinal);

        // Changing the tag string changes Version even when the migrations stay the same.
        var payload = "CryptoLegacyPreparation:v5\n" + string.Join("\n", migrationIds);
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
    }

    private static void WithProfileMigration(string profile, string filename, Func<string, DbContext> create)
    {
        var path = Path.Combine(profile, filename);
        if (!File.Exists(path))
            return;

        // The context is disposed straight away, so any work it does must happen in its
        // constructor.
        using var dbContext = create(path);
    }

    private static void MigrateLegacyFile(string profile, string legacyFilename, string runtimeFilename)
    {
        var legacy = Path.Combine(profile, legacyFilename);
        var runtime = Path.Combine(profile, runtimeFilename);
        // An existing runtime file is never overwritten, so running this again leaves it alone.
        if (File.Exists(legacy) && !File.Exists(runtime))
            CopyFileAtomically(legacy, runtime);
    }

    private static void RestoreBackupIfRequired(string content)
    {
        var backup = Path.Combine(content, "SettingsBackup");
        var marker = Path.Combine(content, "legacy-backup-restored");
        // Runs at most once per content directory. It does nothing when there is no backup, or
        // when the marker already exists.
        if (!Directory.Exists(backup) || File.Exists(marker))
            return;

        var profile = Path.Combine(content, "Settings");
        var recoveryProfile = Path.Combine(content, "SettingsBeforeRecovery");
        // Keeps only the first pre-recovery Settings. If SettingsBeforeRecovery already exists,
        // the current Settings stays in place and is overwritten file by file.
        if (Directory.Exists(profile) && !Directory.Exists(recoveryProfile))
            Directory.Move(profile, recoveryProfile);

        Directory.CreateDirectory(profile);
        foreach (var file in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(profile, Path.GetRelativePath(backup, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Files in Settings that have no counterpart in the backup are left in place.
            File.Copy(file, destination, true);
        }

        // The marker is written last, so a restore that is interrupted runs again on the next
        // start.
        File.WriteAllText(marker, "1");
    }

    private static void MigrateAccountCredentials(string content)
    {
        var securedData = Path.Combine(content, "DO_NOT_SHARE.securedata");
        var workingCredentials = Path.Combine(content, "config.sec");
        // The secured file takes priority, and config.sec is used only when the secured file is
        // absent.
        var source = File.Exists(securedData) ? securedData : workingCredentials;
        if (!File.Exists(source))
            return;

        var provider = new CryptoProvider();
        var dataType = source == securedData ? CryptoDataType.File : CryptoDataType.Text;
        var legacy = JsonSerializer.Deserialize<CredentialsData>(
            provider.Decrypt(File.ReadAllText(source), dataType))
            ?? throw new InvalidDataException("Legacy credentials cannot be read.");
        if (legacy.UserConnectionCredentials is null)
            throw new InvalidDataException("Legacy exchange credentials are missing or invalid.");

        // The original source file is archived only the first time. Later runs keep that first
        // archived copy.
        var archive = Path.Combine(content, "LegacyCredentials", Path.GetFileName(source));
        if (!File.Exists(archive))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
            CopyFileAtomically(source, archive);
        }

        // Only the connection credentials are carried over, and every other field of the legacy
        // data is dropped.
        var profileData = new CredentialsData
        {
            UserConnectionCredentials = legacy.UserConnectionCredentials
        };
        var encrypted = provider.Encrypt(JsonSerializer.Serialize(profileData), CryptoDataType.File);
        var temporary = securedData + ".prepared";
        File.WriteAllText(temporary, encrypted);
        // Writing to a temporary file first means a failed write leaves the old secured file
        // intact. The secured file is then written even when the source was config.sec.
        File.Move(temporary, securedData, true);
    }

    private static void CopyFileAtomically(string source, string destination)
    {
        var temporary = destination + ".copying";
        File.Copy(source, temporary, true);
        // Overwrite is false, so this throws if the destination appeared after the caller checked
        // for it.
        File.Move(temporary, destination, false);
    }
}
