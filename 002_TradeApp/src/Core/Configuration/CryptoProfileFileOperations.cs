using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.IO.Compression;

namespace TradeApp.Core.Configuration;

/// <summary>
/// File work on the signed-in Crypto profile's Settings folder: exporting the settings archive
/// (layout, general config, hot keys) and applying the configuration operation the command line
/// asked for, before any service opens the databases.
/// </summary>
internal sealed class CryptoProfileFileOperations
{
    private static readonly string[] ArchiveFiles = ["layout.db", "general_config.db", "hotkeys.db"];

    private readonly CryptoProfileContext _profile;
    private readonly Action<string, Exception?> _diagnostic;

    internal CryptoProfileFileOperations(CryptoProfileContext profile, Action<string, Exception?> diagnostic)
    {
        _profile = profile;
        _diagnostic = diagnostic;
    }

    /// <summary>
    /// The folder of a profile root (a published profile or a prepared legacy snapshot) that holds
    /// general_config.db and proxies.db.
    /// </summary>
    internal static string GetAuthorizationSettingsPath(string profileRoot) => Path.Combine(profileRoot, "Settings");

    internal void ExportConfiguration(string path)
    {
        var settingsPath = _profile.Current.SettingsPath;
        using (var fileStream = new FileStream(path, FileMode.Create))
        using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
        {
            foreach (var file in ArchiveFiles)
            {
                // Read through shared access, as the databases may still be held open.
                using var source = new FileStream(Path.Combine(settingsPath, file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var entry = archive.CreateEntry(file).Open();
                source.CopyTo(entry);
            }
        }

        _diagnostic($"Account={_profile.Current.AccountKey}; stage=exported; path={path}", null);
    }

    /// <summary>
    /// Import replaces the archive's databases, Reset removes the layout so a new one is made,
    /// TradingView takes the TradingView layout as the layout. Other kinds change no file.
    /// </summary>
    internal void ApplyStartupOperation(CryptoProfileOperation operation)
        => ApplyStartupOperation(operation, _profile.Current.SettingsPath,
            (state, exception) => _diagnostic($"Account={_profile.Current.AccountKey}; {state}", exception));

    /// <summary>
    /// The same on a settings folder of its own (the other products have one, not one a profile).
    /// </summary>
    internal static void ApplyStartupOperation(CryptoProfileOperation operation, string settingsPath, Action<string, Exception?> diagnostic)
    {
        Directory.CreateDirectory(settingsPath);
        // Pooled connections would hold the files that are replaced.
        SqliteConnection.ClearAllPools();
        try
        {
            switch (operation.Kind)
            {
                case CryptoProfileOperationKind.Import:
                    using (var archive = ZipFile.OpenRead(operation.Path!))
                    {
                        foreach (var file in ArchiveFiles)
                        {
                            var entry = archive.GetEntry(file);
                            if (entry is null)
                                continue;
                            var temporary = Path.Combine(settingsPath, file + ".importing");
                            entry.ExtractToFile(temporary, true);
                            Replace(temporary, Path.Combine(settingsPath, file));
                        }
                    }
                    break;
                case CryptoProfileOperationKind.Reset:
                    DeleteDatabase(Path.Combine(settingsPath, "layout.db"));
                    break;
                case CryptoProfileOperationKind.TradingView:
                    var copy = Path.Combine(settingsPath, "layout.db.importing");
                    File.Copy(operation.Path!, copy, true);
                    Replace(copy, Path.Combine(settingsPath, "layout.db"));
                    break;
            }

            diagnostic($"stage=applied; operation={operation.Kind}; id={operation.Id}", null);
        }
        catch (Exception exception)
        {
            diagnostic($"stage=apply-failed; operation={operation.Kind}; id={operation.Id}", exception);
            throw;
        }
    }

    private static void Replace(string source, string database)
    {
        DeleteDatabase(database);
        File.Move(source, database);
    }

    private static void DeleteDatabase(string database)
    {
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            File.Delete(database + suffix);
    }
}
