/*
 * Manages the Klines cache folder on disk. At startup it compares a stored version text with the
 * current app version. If they differ, it moves the Klines folder to a timestamped "Klines.purge."
 * sibling and recreates it empty, then deletes any such siblings in the background. At shutdown it
 * estimates the folder's size from the TTLMap default sizes of the recognised .bin files, not from
 * their real lengths. When that estimate reaches the threshold, it rotates the folder the same way
 * and waits briefly for the deletion. Moving the folder before deleting it leaves the live path
 * usable at once, and any leftovers are purged at the next startup.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Cache;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Cache;

internal static class KlinesCacheMaintenance
{
    private const string KlinesFolderName = "Klines";
    private const string KlinesVersionFileName = "Klines.version.meta";
    private const string PurgeArtifactPrefix = "Klines.purge.";

    internal static void StartupMaintenance(string cacheRootPath, string currentAppVersion)
    {
        // A blank root path turns maintenance off entirely.
        if (string.IsNullOrWhiteSpace(cacheRootPath))
            return;

        try
        {
            Directory.CreateDirectory(cacheRootPath);

            EnsureKlinesVersionCompatibility(cacheRootPath, currentAppVersion);

            // Fire and forget: startup does not wait for the deletion, and errors inside are
            // logged per folder.
            _ = Task.Run(() => PurgeLegacyArtifacts(cacheRootPath));
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
        }
    }

    /// <summary>
    /// The default threshold is 10 GiB, which is 10,737,418,240 bytes.
    /// </summary>
    internal static void ShutdownMaintenance(string cacheRootPath, long thresholdBytes = 10L * 1024 * 1024 * 1024)
    {
        if (string.IsNullOrWhiteSpace(cacheRootPath))
            return;

        try
        {
            var klinesPath = GetKlinesPath(cacheRootPath);

            if (!Directory.Exists(klinesPath))
                return;

            // Returns as soon as the running total reaches the threshold, so large folders are not
            // fully enumerated.
            var estimatedSize = TryCalculateKlinesFootprintBytes(klinesPath, thresholdBytes);

            if (estimatedSize < thresholdBytes)
                return;

            // The UTC timestamp down to milliseconds gives each rotated folder its own name.
            var archivedPath = Path.Combine(
                cacheRootPath,
                $"{PurgeArtifactPrefix}{DateTime.UtcNow:yyyyMMddHHmmssfff}");

            Directory.Move(klinesPath, archivedPath);
            Directory.CreateDirectory(klinesPath);

            var purgeTask = Task.Run(() => PurgeLegacyArtifacts(cacheRootPath));

            // Waits up to 1.5 seconds and ignores the result. Folders that are not yet deleted are
            // removed by the next startup purge.
            _ = purgeTask.Wait(1_500);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
        }
    }

    internal static string GetKlinesPath(string cacheRootPath)
    {
        return Path.Combine(cacheRootPath, KlinesFolderName);
    }

    private static void EnsureKlinesVersionCompatibility(string cacheRootPath, string currentAppVersion)
    {
        var versionFilePath = Path.Combine(cacheRootPath, KlinesVersionFileName);
        // Stays empty when the file is missing or unreadable. A first run with a non-blank version
        // therefore counts as a mismatch, while a blank or null version with no file matches and
        // rotates nothing.
        var storedVersion = string.Empty;

        try
        {
            if (File.Exists(versionFilePath))
                storedVersion = File.ReadAllText(versionFilePath).Trim();
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
        }

        var desiredVersion = currentAppVersion?.Trim() ?? string.Empty;

        // Exact ordinal comparison after trimming both sides.
        if (!string.Equals(storedVersion, desiredVersion, StringComparison.Ordinal))
        {
            var klinesPath = GetKlinesPath(cacheRootPath);

            if (Directory.Exists(klinesPath))
            {
                var archived = Path.Combine(
                    cacheRootPath,
                    $"{PurgeArtifactPrefix}{DateTime.UtcNow:yyyyMMddHHmmssfff}");

                Directory.Move(klinesPath, archived);
            }

            // Runs on any mismatch, so the Klines folder exists afterwards even if it was never
            // there before.
            Directory.CreateDirectory(klinesPath);
        }

        try
        {
            // Written on every startup, so the next run compares against this version.
            File.WriteAllText(versionFilePath, desiredVersion);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
        }
    }

    private static void PurgeLegacyArtifacts(string cacheRootPath)
    {
        if (!Directory.Exists(cacheRootPath))
            return;

        // Only direct child folders whose names start with the purge prefix are chosen.
        var legacyRoots = Directory
            .GetDirectories(cacheRootPath)
            .Where(static x => Path.GetFileName(x).StartsWith(PurgeArtifactPrefix, StringComparison.Ordinal))
            .ToArray();

        foreach (var legacyRoot in legacyRoots)
            try
            {
                // Recursive delete. A failure on one folder is logged and the loop moves on to the
                // next.
                Directory.Delete(legacyRoot, true);
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
            }
    }

    private static long TryCalculateKlinesFootprintBytes(string klinesPath, long thresholdBytes)
    {
        if (!Directory.Exists(klinesPath))
            return 0;

        try
        {
            // Maps each interval's cache file base name to its default size, so the files are
            // recognised by name alone.
            var expectedSizesByBaseName = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var interval in KlinesCache.TTLMap)
                expectedSizesByBaseName[KlinesCacheFile.GetCacheFileName(interval.Key)] = interval.Value.DefaultFileSize;

            long totalBytes = 0;
            foreach (var filePath in Directory.EnumerateFiles(klinesPath, "*.bin", SearchOption.AllDirectories))
            {
                var baseName = Path.GetFileNameWithoutExtension(filePath);
                // Files whose base name matches no interval are not counted. Example: three
                // matching files with a default size of 524_288 each add up to 1,572,864 bytes.
                if (string.IsNullOrWhiteSpace(baseName) || !expectedSizesByBaseName.TryGetValue(baseName, out var expectedSize))
                    continue;

                totalBytes += expectedSize;
                if (totalBytes >= thresholdBytes)
                    return totalBytes;
            }

            return totalBytes;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
            // Any error gives 0, which is below any positive threshold, so shutdown then skips
            // rotation.
            return 0;
        }
    }
}
