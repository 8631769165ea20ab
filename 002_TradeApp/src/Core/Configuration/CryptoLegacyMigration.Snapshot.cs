namespace TradeApp.Core.Configuration;

internal sealed partial class CryptoLegacyMigration
{
    /// <summary>
    /// Null when there is no legacy data. Otherwise the prepared copy of the legacy files under
    /// Staging/Snapshot: reused while its manifest matches the current legacy files and the
    /// preparation version, else staged again (databases through a SQLite backup) and prepared.
    /// </summary>
    private string? PrepareSnapshotProfile()
    {
        Dictionary<string, string> files = CaptureFiles();
        if (files.Count == 0)
        {
            return null;
        }

        string fingerprint = Fingerprint(files);
        string snapshot = Path.Combine(_stagingPath, "Snapshot");
        string manifestPath = Path.Combine(_stagingPath, "prepared.json");
        if (File.Exists(manifestPath))
        {
            SnapshotManifest prepared = ReadJson<SnapshotManifest>(manifestPath);
            Validate(prepared);
            if (prepared.SourceFingerprint == fingerprint
                && prepared.PreparationVersion == _preparationVersion
                && Directory.Exists(snapshot))
            {
                VerifySnapshot(snapshot, prepared.Files);
                return snapshot;
            }
        }

        RemoveStaging();
        Directory.CreateDirectory(_stagingPath);
        foreach (string file in files.Keys)
        {
            // A journal beside its database is folded in by the backup of the database.
            if (IsSidecar(file, files))
            {
                continue;
            }
            if (file.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                PrepareStagedDatabase(Path.Combine(_root, file), Path.Combine(snapshot, file), file);
            }
            else
            {
                CopyHashedFile(Path.Combine(_root, file), Path.Combine(snapshot, file));
            }
        }

        _prepareProfile(snapshot);
        WriteJson(manifestPath, new SnapshotManifest
        {
            SnapshotId = Guid.NewGuid().ToString("N"),
            SourceFingerprint = fingerprint,
            PreparationVersion = _preparationVersion,
            Files = HashTree(snapshot),
        });
        return snapshot;
    }
}
