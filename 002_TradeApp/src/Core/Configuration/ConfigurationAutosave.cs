/*
 * Keeps timestamped backups of the configuration in an "Autosave" folder under the settings path.
 * An hourly DispatcherTimer calls Save, which writes through the injected save delegate into a
 * temporary file and then moves it to a per-minute name. StopAndCleanup stops the timer and prunes
 * old backups, choosing them with GetFilesToDelete. Save and Dispose share one lock, so a save in
 * progress finishes before disposal takes effect, and no save starts afterwards. Errors go to the
 * logError delegate rather than being thrown to the caller.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace TradeApp.Core.Configuration
{
    internal sealed class ConfigurationAutosave : IDisposable
    {
        /// <summary>
        /// Serializes Save against Dispose so that the disposed flag and the timer are read and
        /// changed consistently.
        /// </summary>
        private readonly Lock locker = new Lock();
        /// <summary>
        /// Checked on every save, so autosaving can be turned off at runtime without stopping the
        /// timer.
        /// </summary>
        private readonly Func<bool> isEnabled;
        /// <summary>
        /// Receives the path of a temporary file and must write the full backup there.
        /// </summary>
        private readonly Action<string> save;
        private readonly Action<Exception> logError;
        private readonly string extension;
        private DispatcherTimer timer;
        private bool disposed;

        internal ConfigurationAutosave(string settingsPath, string extension, Func<bool> enabled, Action<string> save, Action<Exception> logError)
        {
            DirectoryPath = Path.Combine(settingsPath, "Autosave");
            this.extension = extension;
            isEnabled = enabled;
            this.save = save;
            this.logError = logError;
        }

        internal string DirectoryPath { get; }

        public void Dispose()
        {
            using (locker.EnterScope())
            {
                disposed = true;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Tick -= TimerTick;
                    timer = null;
                }
            }
        }

        /// <summary>
        /// Keeps every backup dated today or later, plus only the newest one from the previous day,
        /// and returns all older matching backups. For example, with backups from yesterday at
        /// 09:00 and 18:00 and one from two days ago, it returns the 09:00 file and the older file.
        /// Files whose names do not match the pattern are never returned.
        /// </summary>
        internal static IReadOnlyList<string> GetFilesToDelete(IEnumerable<string> paths, DateTime now, string extension)
        {
            List<(string Path, DateTime Timestamp)> backups = [];
            DateTime latestPreviousDate = now.Date.AddDays(-1);
            DateTime? latestPreviousTimestamp = null;
            foreach (string path in paths)
            {
                string file = Path.GetFileName(path);
                // A matching name is "autosave_", then the 13 characters of yyyyMMdd_HHmm, then
                // the extension, so checking the length first rejects partial or extra text before
                // parsing.
                if (file.Length == "autosave_".Length + 13 + extension.Length &&
                    file.StartsWith("autosave_", StringComparison.Ordinal) &&
                    file.EndsWith(extension, StringComparison.Ordinal) &&
                    DateTime.TryParseExact(file.AsSpan("autosave_".Length, 13), "yyyyMMdd_HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timestamp))
                {
                    backups.Add((path, timestamp));
                    if (timestamp.Date == latestPreviousDate && (!latestPreviousTimestamp.HasValue || timestamp > latestPreviousTimestamp.Value))
                        latestPreviousTimestamp = timestamp;
                }
            }

            List<string> deleted = [];
            foreach ((string Path, DateTime Timestamp) backup in backups)
            {
                // When there was no backup yesterday, latestPreviousTimestamp stays null and every
                // backup from before today is deleted.
                if (backup.Timestamp.Date < now.Date && (!latestPreviousTimestamp.HasValue || backup.Timestamp != latestPreviousTimestamp.Value))
                    deleted.Add(backup.Path);
            }
            return deleted;
        }

        /// <summary>
        /// Not locked; clearing disposed lets a disposed instance start again. Calling it while a
        /// timer exists does nothing.
        /// </summary>
        internal void Start()
        {
            if (timer != null)
                return;

            disposed = false;
            // Background priority on the dispatcher means ticks, and therefore saves, run on the
            // UI thread once the higher-priority work is done.
            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromHours(1) };
            timer.Tick += TimerTick;
            timer.Start();
        }

        internal string GetFilePath(DateTime now) =>
            Path.Combine(DirectoryPath, "autosave_" + now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + extension);

        internal void Save(DateTime now)
        {
            using (locker.EnterScope())
            {
                if (disposed || !isEnabled())
                    return;

                string temporaryPath = null;
                try
                {
                    string path = GetFilePath(now);
                    // Only one backup is kept per minute, so a second save within the same minute
                    // is skipped.
                    if (File.Exists(path))
                        return;

                    Directory.CreateDirectory(DirectoryPath);
                    // Writing to a unique temporary name means a failed or partial write never
                    // leaves a file under the backup pattern that GetFilesToDelete recognises.
                    temporaryPath = Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".tmp");
                    this.save(temporaryPath);
                    // With overwrite set to false, the move throws if the target appeared in the
                    // meantime; the exception is logged and the finally block removes the
                    // temporary file.
                    File.Move(temporaryPath, path, false);
                }
                catch (Exception exception)
                {
                    logError(exception);
                }
                finally
                {
                    if (temporaryPath != null)
                    {
                        // After a successful move the temporary path no longer exists, and
                        // File.Delete does not throw for a missing file.
                        try { File.Delete(temporaryPath); }
                        catch (Exception exception) { logError(exception); }
                    }
                }
            }
        }

        internal void StopAndCleanup(DateTime now)
        {
            try
            {
                // Disposing first stops the timer, so no tick can write a new backup while the
                // folder is being pruned.
                Dispose();
                if (!Directory.Exists(DirectoryPath))
                    return;

                foreach (string path in GetFilesToDelete(Directory.GetFiles(DirectoryPath), now, extension))
                {
                    try { File.Delete(path); }
                    catch (Exception exception) { logError(exception); }
                }
            }
            catch (Exception exception)
            {
                logError(exception);
            }
        }

        private void TimerTick(object sender, EventArgs e) => Save(DateTime.Now);
    }
}
