/*
 * Migrates legacy Crypto data (settings databases, hash-named CloudLevels files, the account cache
 * and one secure file) into a single per-account profile folder under Accounts. Prepare and
 * PublishAfterAuthorization each validate the profile, hold an exclusive lock file under
 * AccMigration, and look for existing publication records before doing anything else. Once any
 * profile carries a publication record, staging is cleared and no further snapshot is prepared or
 * published. Publishing rehashes the prepared snapshot against its prepared.json manifest, writes
 * the publication record into the snapshot, then moves the snapshot folder into the profile path.
 * Every directory and file touched is checked so that no reparse point is followed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Configuration;

/// <summary>
/// Stages and publishes legacy Crypto user data in a prepared profile.
/// </summary>
internal sealed partial class CryptoLegacyMigration
{
    /// <summary>
    /// Marker that makes a profile count as published; HashDirectory skips it at the tree root, so
    /// adding it after verification leaves the snapshot's hashes unchanged.
    /// </summary>
    internal const string PublicationFileName = "legacy-migration.json";
    /// <summary>
    /// Looked up under Settings by GetDatabasePaths, and under SettingsBackup or Settings by
    /// CaptureFiles.
    /// </summary>
    private static readonly string[] SettingsDatabaseFiles =
    [
        "general_config.db", "layout.db", "layoutTV.db",
        "exchanges.db", "hotkeys.db", "proxies.db", "trading.db",
    ];
    /// <summary>
    /// CaptureFiles takes only the first of these that exists at the root, in this order.
    /// </summary>
    private static readonly string[] SecureFiles =
    [
        "DO_NOT_SHARE.securedata", "config.sec",
    ];

    private readonly string _root;
    private readonly string _migrationRoot;
    private readonly string _stagingPath;
    private readonly Action<string> _prepareProfile;
    private readonly string _preparationVersion;
    private readonly Action<string, Exception> _diagnostic;

    internal CryptoLegacyMigration(
        string root,
        Action<string>? prepareProfile = null,
        string? preparationVersion = null,
        Action<string, Exception>? diagnostic = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Normalised once so the ordinal path comparisons in ValidateCandidate and RemoveStaging
        // match paths built from it.
        _root = Path.GetFullPath(root);
        _migrationRoot = Path.Combine(_root, "AccMigration");
        _stagingPath = Path.Combine(_migrationRoot, "Staging");
        // Null arguments fall back to CryptoLegacyProfilePreparation and to logging through
        // LogManager.
        _prepareProfile = prepareProfile ?? CryptoLegacyProfilePreparation.Prepare;
        _preparationVersion = preparationVersion ?? CryptoLegacyProfilePreparation.Version;
        _diagnostic = diagnostic
            ?? ((state, exception) => LogManager.Logging(AppNotification.CryptoSettingsFileOperation, state, exception));
    }

    /// <summary>
    /// Lazily yields existing settings databases in array order, then Cache/account.db; existence
    /// is checked as enumeration proceeds, and SettingsBackup is not looked at.
    /// </summary>
    internal static IEnumerable<string> GetDatabasePaths(string root)
    {
        foreach (string file in SettingsDatabaseFiles)
        {
            string file_path = Path.Combine(root, "Settings", file);
            if (File.Exists(file_path))
            {
                yield return file_path;
            }
        }

        string account_cache = Path.Combine(root, "Cache", "account.db");
        if (File.Exists(account_cache))
        {
            yield return account_cache;
        }
    }

    /// <summary>
    /// Returns the candidate's path if its profile folder already exists, null if another profile
    /// holds the publication, and otherwise the result of preparing a snapshot; for example, a
    /// publication in account A's folder with candidate B missing gives null.
    /// </summary>
    internal string? Prepare(CryptoProfilePaths candidate)
    {
        ValidateCandidate(candidate);
        // The lock stays held for the whole method; a second caller's open fails with an
        // IOException instead of waiting.
        using var guard = OpenGuard();
        Publication? publication = ReadPublication();

        if (publication is not null)
        {
            // With a publication present, anything left in staging is stale; removal failures are
            // only logged.
            RemoveStaging();
        }
        // Throws if a plain file sits at the profile path.
        if (HasPublishedProfile(candidate.RootPath))
        {
            return candidate.RootPath;
        }
        if (publication is not null)
        {
            return null;
        }

        return PrepareSnapshotProfile();
    }

    /// <summary>
    /// Publishes at most once across all accounts: it returns without change when this profile
    /// exists or any publication record is found.
    /// </summary>
    internal void PublishAfterAuthorization(CryptoProfilePaths profile)
    {
        ValidateCandidate(profile);
        using var guard = OpenGuard();

        Publication? publication = ReadPublication();
        if (publication is not null)
        {
            RemoveStaging();
        }
        if (HasPublishedProfile(profile.RootPath) || publication is not null)
        {
            return;
        }

        string? source = PrepareSnapshotProfile();
        if (source is null)
        {
            return;
        }

        // Files is expected to be set; VerifySnapshot turns a null or empty map into
        // InvalidDataException before anything is moved.
        SnapshotManifest manifest = ReadJson<SnapshotManifest>(Path.Combine(_stagingPath, "prepared.json"));
        // The snapshot is rehashed so a changed or partial copy throws here and is never moved
        // into the profile.
        VerifySnapshot(source, manifest.Files!);
        var publication_record = new Publication
        {
            AccountKey = profile.AccountKey,
            SnapshotId = manifest.SnapshotId!,
            SourceFingerprint = manifest.SourceFingerprint!,
        };
        // The record is written in staging through WriteJson's temp-then-move, then moved into the
        // snapshot root, so the profile already carries it when the folder appears.
        string temp_publication = Path.Combine(_stagingPath, PublicationFileName);
        WriteJson(temp_publication, publication_record);
        File.Move(temp_publication, Path.Combine(source, PublicationFileName), overwrite: true);
        Directory.CreateDirectory(Path.GetDirectoryName(profile.RootPath)!);
        // The parent is created first because EnsureNoLink reads attributes and needs the path to
        // exist.
        EnsureNoLink(Path.GetDirectoryName(profile.RootPath)!);
        // HasPublishedProfile confirmed under the lock that the destination does not exist, which
        // Directory.Move requires.
        Directory.Move(source, profile.RootPath);
        RemoveStaging();
    }

    /// <summary>
    /// Builds a map from path relative to root to lowercase SHA-256 hex, with ordinal keys.
    /// </summary>
    private static Dictionary<string, string> HashTree(string root)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        HashDirectory(root, root, result);
        return result;
    }

    private static void HashDirectory(string root, string directory, Dictionary<string, string> result)
    {
        EnsureNoLink(directory);
        foreach (string entry in Directory.GetFileSystemEntries(directory))
        {
            EnsureNoLink(entry);
            if (Directory.Exists(entry))
            {
                HashDirectory(root, entry, result);
                continue;
            }
            // entry[..^4] drops "-shm", so trading.db-shm is skipped only when trading.db exists;
            // the SQLite shared-memory index stays out of the comparison.
            if (entry.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase) && File.Exists(entry[..^4]))
            {
                continue;
            }
            // Only the root-level publication file is skipped; a file of that name deeper in the
            // tree is still hashed.
            if (string.Equals(entry, Path.Combine(root, PublicationFileName), StringComparison.Ordinal))
            {
                continue;
            }
            // Add would throw on a duplicate key, which one walk of a tree cannot produce.
            result.Add(Path.GetRelativePath(root, entry), HashFile(entry));
        }
    }

    private static string HashFile(string path)
    {
        // Sharing flags let files still held open by another process be hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Gives 64 lowercase hex characters, the form IsHash accepts.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Entries are sorted ordinally, so dictionary order does not matter; each becomes
    /// length:path:hash plus newline, e.g. Cache\account.db gives
    /// "16:Cache\account.db:&lt;hash&gt;\n", and the length prefix keeps paths containing ':'
    /// unambiguous.
    /// </summary>
    private static string Fingerprint(Dictionary<string, string> files)
    {
        var builder = new StringBuilder();
        foreach (KeyValuePair<string, string> item in files.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            builder.Append(item.Key.Length).Append(':').Append(item.Key).Append(':').Append(item.Value).Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// Equal counts plus every expected key having an identical hash in actual means the two maps
    /// hold exactly the same entries.
    /// </summary>
    private static bool SameManifest(Dictionary<string, string> expected, Dictionary<string, string> actual)
    {
        return expected.Count == actual.Count
            && expected.All(item => actual.TryGetValue(item.Key, out string? value) && value == item.Value);
    }

    private static void VerifySnapshot(string path, Dictionary<string, string> expected)
    {
        // An empty manifest is rejected too, so an empty snapshot cannot be published.
        if (expected is null || expected.Count == 0 || !SameManifest(expected, HashTree(path)))
        {
            throw new InvalidDataException("The prepared legacy snapshot is incomplete or has changed.");
        }
    }

    /// <summary>
    /// True for x.db-wal or x.db-journal when x.db is a key in files; the suffix is cut from the
    /// end to find that key.
    /// </summary>
    private static bool IsSidecar(string file, Dictionary<string, string> files)
    {
        foreach (string suffix in new[] { "-wal", "-journal" })
        {
            if (file.EndsWith(".db" + suffix, StringComparison.OrdinalIgnoreCase)
                && files.ContainsKey(file[..^(suffix.Length)]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the SQLite online backup to copy the source into a fresh target, then switches the
    /// target to rollback-journal mode with full sync so the copy is a single database file.
    /// </summary>
    private static void BackupDatabase(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using (SqliteConnection sourceConnection = OpenDatabase(source, SqliteOpenMode.ReadWrite))
        using (SqliteConnection targetConnection = OpenDatabase(target, SqliteOpenMode.ReadWriteCreate))
        {
            sourceConnection.BackupDatabase(targetConnection);
            using SqliteCommand journal = targetConnection.CreateCommand();
            journal.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;";
            journal.ExecuteNonQuery();
        }
    }

    private void PrepareStagedDatabase(string source, string target, string database)
    {
        try
        {
            BackupDatabase(source, target);
        }
        catch (SqliteException exception)
            when (exception.SqliteErrorCode is 11 or 26)
        {
            // The partial target and its sidecars are removed; File.Delete does nothing for names
            // that do not exist.
            foreach (string file in new[] { "", "-wal", "-shm", "-journal" })
            {
                File.Delete(target + file);
            }
            // An empty database with user_version 0 replaces the unreadable one, and the legacy
            // source is left untouched.
            using (SqliteConnection connection = OpenDatabase(target, SqliteOpenMode.ReadWriteCreate))
            using (SqliteCommand reset = connection.CreateCommand())
            {
                reset.CommandText = "PRAGMA user_version=0;";
                reset.ExecuteNonQuery();
            }
            _diagnostic(
                $"Legacy migration intentionally reset unreadable database; database={database}; " +
                $"sqliteCode={exception.SqliteErrorCode}; sqliteExtendedCode={exception.SqliteExtendedErrorCode}; " +
                "staged database recreated empty; its data was not migrated; original legacy files preserved",
                exception);
        }
    }

    /// <summary>
    /// Pooling is off so disposing the connection releases the file, letting later deletes and
    /// moves succeed; a connection that fails to open is disposed before rethrowing.
    /// </summary>
    private static SqliteConnection OpenDatabase(string path, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// CreateNew makes the copy fail if the target already exists, and the flush forces the bytes
    /// to disk before returning.
    /// </summary>
    private static void CopyHashedFile(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        output.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Refuses a linked file; a JSON null becomes InvalidDataException, while malformed JSON
    /// surfaces as the serializer's own exception.
    /// </summary>
    private static MigrationRecord ReadJson<MigrationRecord>(string path) where MigrationRecord : class
    {
        EnsureNoLink(path);
        MigrationRecord? record = JsonSerializer.Deserialize<MigrationRecord>(File.ReadAllBytes(path));
        return record ?? throw new InvalidDataException("Invalid Crypto migration record.");
    }

    private static void WriteJson<MigrationRecord>(string path, MigrationRecord record)
    {
        // A unique temp name with CreateNew, flushed to disk, means the target is replaced only by
        // fully written content.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, record);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// True only for an existing directory that is not a reparse point.
    /// </summary>
    private static bool HasPublishedProfile(string path)
    {
        if (File.Exists(path))
        {
            throw new IOException("A file occupies the Crypto profile path.");
        }
        if (!Directory.Exists(path))
        {
            return false;
        }
        EnsureNoLink(path);
        return true;
    }

    private static void EnsureNoLink(string path)
    {
        // File.GetAttributes throws if the path is missing, so callers check existence or create
        // the path first.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Crypto migration does not follow symbolic links or junctions.");
        }
    }

    private static bool IsHash(string? value)
    {
        // Exactly 64 lowercase hex characters; uppercase is rejected.
        return value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    private static void Validate(Publication record)
    {
        // SnapshotId must be a 32-digit GUID with no hyphens ("N" format).
        if (record.Version != 1
            || !IsHash(record.AccountKey)
            || !IsHash(record.SourceFingerprint)
            || !Guid.TryParseExact(record.SnapshotId, "N", out _))
        {
            throw new InvalidDataException("Invalid legacy publication record.");
        }
    }

    private static void Validate(SnapshotManifest record)
    {
        // Manifest versions 1 through 3 are accepted, and a null Files map is refused.
        if (record.Version is not (1 or 2 or 3)
            || !Guid.TryParseExact(record.SnapshotId, "N", out _)
            || !IsHash(record.SourceFingerprint)
            || string.IsNullOrWhiteSpace(record.PreparationVersion)
            || record.Files is null)
        {
            throw new InvalidDataException("Invalid legacy snapshot manifest.");
        }
    }

    /// <summary>
    /// Scans every Accounts subfolder; each record found must be valid and sit in the folder named
    /// by its AccountKey, so records in two folders have different keys and throw as conflicting.
    /// </summary>
    private Publication? ReadPublication()
    {
        Publication? result = null;
        string accounts = Path.Combine(_root, "Accounts");
        if (!Directory.Exists(accounts))
        {
            return null;
        }
        EnsureNoLink(accounts);
        foreach (string directory in Directory.GetDirectories(accounts))
        {
            EnsureNoLink(directory);
            string file = Path.Combine(directory, PublicationFileName);
            if (!File.Exists(file))
            {
                continue;
            }
            Publication candidate = ReadJson<Publication>(file);
            Validate(candidate);
            if (!string.Equals(Path.GetFileName(directory), candidate.AccountKey, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Legacy publication does not match its profile.");
            }
            if (result is not null && (
                result.AccountKey != candidate.AccountKey
                || result.SnapshotId != candidate.SnapshotId
                || result.SourceFingerprint != candidate.SourceFingerprint))
            {
                throw new InvalidDataException("Conflicting legacy publication records.");
            }
            result = candidate;
        }
        return result;
    }

    /// <summary>
    /// The staging path is recomputed and compared ordinally before a recursive delete; IO and
    /// access errors are logged so a stuck folder does not block the caller, while other exceptions
    /// propagate.
    /// </summary>
    private void RemoveStaging()
    {
        try
        {
            if (!Directory.Exists(_stagingPath))
            {
                return;
            }
            string full = Path.GetFullPath(_stagingPath);
            string expected = Path.Combine(_root, "AccMigration", "Staging");
            if (!string.Equals(full, expected, StringComparison.Ordinal))
            {
                throw new IOException("The migration staging path is outside its expected location.");
            }
            EnsureNoLink(_root);
            EnsureNoLink(_migrationRoot);
            EnsureNoLink(full);
            Directory.Delete(full, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogManager.Logging(AppNotification.FileDeletionError, exception);
        }
    }

    /// <summary>
    /// The returned stream is the lock: FileShare.None keeps others out until the caller disposes
    /// it, and the lock file itself stays on disk.
    /// </summary>
    private FileStream OpenGuard()
    {
        Directory.CreateDirectory(_migrationRoot);
        EnsureNoLink(_root);
        EnsureNoLink(_migrationRoot);
        if (Directory.Exists(_stagingPath))
        {
            EnsureNoLink(_stagingPath);
        }
        return new FileStream(Path.Combine(_migrationRoot, "migration.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// SettingsBackup is tried first; if it yields any file, Settings is skipped, otherwise
    /// Settings is scanned. The account cache and the first secure file are then added. Keys are
    /// paths relative to the root.
    /// </summary>
    private Dictionary<string, string> CaptureFiles()
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string first in new[] { "SettingsBackup", "Settings" })
        {
            string settings = Path.Combine(_root, first);
            if (!Directory.Exists(settings))
            {
                continue;
            }
            EnsureNoLink(settings);
            foreach (string file in SettingsDatabaseFiles)
            {
                AddCapturedDatabase(files, Path.Combine(first, file));
            }

            string cloudLevels = Path.Combine(settings, "CloudLevels");
            if (Directory.Exists(cloudLevels))
            {
                EnsureNoLink(cloudLevels);
                foreach (string file in Directory.EnumerateFiles(cloudLevels, "*.json", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(file);
                    // 69 is 64 hex characters plus ".json"; uppercase hex is allowed here, and the
                    // ordinal suffix check narrows the wildcard match.
                    if (name.Length == 69 && name.EndsWith(".json", StringComparison.Ordinal)
                        && name[..64].All(c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f')))
                    {
                        AddCapturedFile(files, Path.Combine(first, "CloudLevels", name));
                    }
                }
            }

            // Stops after the first folder that contributed files; an empty SettingsBackup falls
            // through to Settings.
            if (files.Count > 0)
            {
                break;
            }
        }

        AddCapturedDatabase(files, Path.Combine("Cache", "account.db"));
        foreach (string file in SecureFiles)
        {
            if (File.Exists(Path.Combine(_root, file)))
            {
                AddCapturedFile(files, file);
                break;
            }
        }
        return files;
    }

    /// <summary>
    /// Captures the database together with any -wal or -journal file beside it; -shm files are not
    /// captured.
    /// </summary>
    private void AddCapturedDatabase(Dictionary<string, string> files, string relativePath)
    {
        if (!File.Exists(Path.Combine(_root, relativePath)))
        {
            return;
        }
        AddCapturedFile(files, relativePath);
        foreach (string suffix in new[] { "-wal", "-journal" })
        {
            if (File.Exists(Path.Combine(_root, relativePath + suffix)))
            {
                AddCapturedFile(files, relativePath + suffix);
            }
        }
    }

    /// <summary>
    /// The parent folder and the file are both checked for links; Add throws if the same relative
    /// path is captured twice.
    /// </summary>
    private void AddCapturedFile(Dictionary<string, string> files, string relativePath)
    {
        string source = Path.Combine(_root, relativePath);
        EnsureNoLink(Path.GetDirectoryName(source)!);
        EnsureNoLink(source);
        files.Add(relativePath, HashFile(source));
    }

    private void ValidateCandidate(CryptoProfilePaths candidate)
    {
        // The key must be lowercase hex, so it cannot contain separators or "..", and the root
        // path must equal root/Accounts/key exactly.
        string expected = Path.Combine(_root, "Accounts", candidate.AccountKey);
        if (!IsHash(candidate.AccountKey) || !string.Equals(expected, candidate.RootPath, StringComparison.Ordinal))
        {
            throw new ArgumentException("The Crypto profile belongs to a different storage root.", nameof(candidate));
        }
    }
    /// <summary>
    /// Record stored in a published profile; the default Version of 1 is the only one Validate
    /// accepts.
    /// </summary>
    private sealed class Publication
    {
        [JsonPropertyName("Version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("AccountKey")]
        public string AccountKey { get; set; } = string.Empty;

        [JsonPropertyName("SnapshotId")]
        public string SnapshotId { get; set; } = string.Empty;

        [JsonPropertyName("SourceFingerprint")]
        public string SourceFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Snapshot description read from staging; Files maps relative paths to SHA-256 hex.
    /// </summary>
    private sealed class SnapshotManifest
    {
        [JsonPropertyName("Version")]
        public int Version { get; set; } = 3;

        [JsonPropertyName("SnapshotId")]
        public string SnapshotId { get; set; } = string.Empty;

        [JsonPropertyName("SourceFingerprint")]
        public string SourceFingerprint { get; set; } = string.Empty;

        [JsonPropertyName("PreparationVersion")]
        public string PreparationVersion { get; set; } = string.Empty;

        [JsonPropertyName("Files")]
        public Dictionary<string, string> Files { get; set; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
