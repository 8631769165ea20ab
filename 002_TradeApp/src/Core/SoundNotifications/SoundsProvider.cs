/*
 * Keeps two in-memory caches of .wav sounds, keyed by file name without extension, and plays them
 * through a WindowsPlayer. Initialize copies the bundled Avalonia assets to disk when the marker
 * file is absent. It then loads the System folder into _defaultSounds and the Default and User
 * folders into _soundsStorage, and rebuilds the shared name list from _soundsStorage only.
 * PlayAsync looks a name up in _defaultSounds before _soundsStorage and throttles Default and
 * System sources to one play per second. User and Application sources play on the thread pool,
 * while the other sources go through PlayMci. An upload is validated, copied into the User folder
 * under a name no other sound uses, and added to _soundsStorage and the list.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.SoundPlayers;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem;
using TradeApp.ViewModels;

namespace TradeApp.Core.SoundNotifications
{
    /// <summary>
    /// Provides sounds to notify users about different events.
    /// </summary>
    internal sealed class SoundsProvider : IDisposable
    {
        /// <summary>
        /// Asset folder whose files are copied into the System subfolder, skipping files that are
        /// already on disk.
        /// </summary>
        internal static readonly string SystemSoundsAssetPath;
        /// <summary>
        /// Asset folder whose files are copied into the Default subfolder, overwriting files of the
        /// same name.
        /// </summary>
        internal static readonly string DefaultSoundsAssetPath;
        private readonly SoundPlayerBase _soundPlayer;
        /// <summary>
        /// Filled from the System subfolder; PlayAsync checks it first, GetSounds flags its entries
        /// true and Delete cannot remove them. Keys are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, SoundCacheEntry> _defaultSounds = new Dictionary<string, SoundCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Filled from the Default subfolder, then the User subfolder and uploads; on a key clash
        /// while loading, the Default file stays because TryAdd keeps the first entry.
        /// </summary>
        private readonly Dictionary<string, SoundCacheEntry> _soundsStorage = new Dictionary<string, SoundCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Unix milliseconds of the last sound of any source type that passed the throttle, so a
        /// User or Application play also holds back a Default or System play that follows it.
        /// </summary>
        private long _lastPlayedSystemSoundMs;
        private bool _isDisposed;
        /// <summary>
        /// Static, so every instance shares it; Initialize, AddSound and Delete keep it in step
        /// with the keys of _soundsStorage, and it never holds System names.
        /// </summary>
        private static readonly List<string> _soundsXAMLProvider = new List<string>();
        /// <summary>
        /// These names carry no extension because cache keys are file names with the extension
        /// stripped, e.g. "Sound 10.wav" becomes "Sound 10".
        /// </summary>
        internal const string DefaultDisconnectedSoundAsset = "SoftIncorrect";
        internal const string DefaultNewKlineSoundAsset = "Sound 10";
        internal const string DefaultBigDealSoundAsset = "Sound 1";
        internal const string DefaultBigSizeSoundAsset = "Sound 2";
        internal const string DefaultVolumeRemovedSoundAsset = "Sound 13";
        internal const string DefaultPlaceOrderSoundAsset = "Sound 5";
        internal const string DefaultOrderExecutionSoundAsset = "Sound 6";
        internal const string DefaultSignalLevelSoundAsset = "Sound 7";
        internal const string DefaultCloseOrderSoundAsset = "Sound 9";
        internal const string DefaultListingSoundAsset = "Sound 4";
        internal const string DefaultExchangeConnectSoundAsset = "Sound 8";
        internal const string DefaultAlertSoundAsset = "Sound 11";
        internal const string DefaultBreakingAlertSoundAsset = "Sound 12";
        internal const string DefaultExchangeLostConnectionSoundAsset = "Sound 14";
        public static List<string> SoundsXAMLProvider => _soundsXAMLProvider;

        static SoundsProvider()
        {
            SystemSoundsAssetPath = $"avares://{Program.DefaultAppName}/Assets/SystemSound";
            DefaultSoundsAssetPath = $"avares://{Program.DefaultAppName}/Assets/Sound";
        }

        public SoundsProvider()
        {
            // The player is always a WindowsPlayer, which is what lets PlayAsync and
            // StopPreviewPlayback cast to it; Initialize then seeds and loads from disk, so its
            // I/O errors surface from the constructor.
            _soundPlayer = new WindowsPlayer();
            Initialize();
        }

        public async Task<(bool IsChosen, string FileName)> UploadNewSoundAsync()
        {
            FilePickerOpenOptions filePickerOptions = new FilePickerOpenOptions
            {
                Title = ProgramCore.Localizer["UploadSound"],
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Audio") { Patterns = new[] { "*.wav" } } }
            };

            // Without an active main window there is nothing to host the picker, so the call
            // reports that nothing was chosen.
            TopLevel? topLevel = TopLevel.GetTopLevel(ProgramCore.DockingManager.ActiveWindow?.MainWindow);

            if (topLevel is null)
                return (IsChosen: false, FileName: null);

            IReadOnlyList<IStorageFile> result = await topLevel.StorageProvider.OpenFilePickerAsync(filePickerOptions).ConfigureAwait(false);

            // A cancelled picker yields an empty list and ends here.
            if (!result.Any())
                return (IsChosen: false, FileName: null);

            IStorageFile file = result[0];

            // AddSound returns the name the sound is stored under, which may differ from the
            // picked file's name, or null when it rejects the file, so IsChosen is false both on
            // cancel and on rejection.
            string filteredSoundFileName = AddSound(file.Path.LocalPath, true);

            return (filteredSoundFileName != null, filteredSoundFileName);
        }

        public Task PlayAsync(SoundSourceType sourceType, string fileName, TimeSpan? maximumPlaybackDuration = null)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return Task.CompletedTask;

            SoundCacheEntry soundEntry = null;
            // A name present in both caches resolves to the System entry; unknown or blank names
            // finish at once without playing.
            if (_defaultSounds.TryGetValue(fileName, out SoundCacheEntry cachedDefaultSound))
                soundEntry = cachedDefaultSound;
            else if (_soundsStorage.TryGetValue(fileName, out SoundCacheEntry cachedUserSound))
                soundEntry = cachedUserSound;

            if (soundEntry == null)
                return Task.CompletedTask;

            long nowMs = TradingCore.GetFastUnixTimeMs();

            // Default and System sources are skipped unless more than 1000 ms passed: with the
            // last play at 5000, a play at 6000 is skipped because 6000 >= 6000, and one at 6001
            // goes ahead.
            if (IsSystemTraderSignalSound(sourceType) && _lastPlayedSystemSoundMs + 1000L >= nowMs)
                return Task.CompletedTask;

            // Recorded for every source type that gets this far, User and Application included.
            _lastPlayedSystemSoundMs = nowMs;

            // The returned task plays on the thread pool and, when a maximum duration is given,
            // waits that long and then stops the special playback, so it completes only after that
            // stop.
            if (sourceType is SoundSourceType.User or SoundSourceType.Application)
                return Task.Run(async () =>
                {
                    _soundPlayer.Play(soundEntry, sourceType);

                    if (maximumPlaybackDuration.HasValue)
                    {
                        await Task.Delay(maximumPlaybackDuration.Value).ConfigureAwait(false);
                        ((WindowsPlayer)_soundPlayer).StopSpecialPlayback();
                    }
                });

            // Default and System sources go through PlayMci, which is given the duration itself;
            // an exception thrown by the call is logged and replaced by a completed task.
            try
            {
                return ((WindowsPlayer)_soundPlayer).PlayMci(soundEntry, maximumPlaybackDuration);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundProviderIssue, "SoundCacheEntry", ex);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// After disposal the player is not touched.
        /// </summary>
        public void Stop()
        {
            if (_isDisposed)
                return;

            StopCore();
        }

        /// <summary>
        /// Only names in _soundsStorage can be deleted, so System sounds are never removed, while
        /// Default-folder entries are deleted together with their file.
        /// </summary>
        public void Delete(string name)
        {
            if (!_soundsStorage.TryGetValue(name, out SoundCacheEntry cachedSound))
                return;

            try
            {
                // A failing file delete is ignored, and the entry is still dropped from the cache
                // and the list, so the file may stay on disk and be loaded again by the next
                // Initialize.
                if (cachedSound.DiskPath != null && File.Exists(cachedSound.DiskPath))
                    File.Delete(cachedSound.DiskPath);
            }
            catch
            {
            }

            _soundsStorage.Remove(name);
            SoundsXAMLProvider.Remove(name);
        }

        /// <summary>
        /// Returns the stored name, or null when the file is missing, not .wav, fails the player's
        /// validation, cannot be copied or is empty.
        /// </summary>
        public string? AddSound(string filePath, bool notifyIfFileCannotPlay = false)
        {
            if (!File.Exists(filePath) || !IsSupportedSoundFile(filePath))
                return null;

            // Validation runs on the source file before anything is copied; the log entry is
            // always written, the toast only when the caller asks for it.
            if (!_soundPlayer.TryValidateSoundFileForPlayback(filePath, out Exception? validationError))
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundUploadValidationFailed,
                    validationError?.Message ?? "Sound file playback validation failed.",
                    validationError);

                if (notifyIfFileCannotPlay)
                    ProgramCore.Notifier.PublishToast(AppNotification.SoundUploadFileCannotPlay);

                return null;
            }

            string userSoundsPath = Path.Combine(ProgramCore.SavingManager.SoundsPath, "User");
            Directory.CreateDirectory(userSoundsPath);

            string baseName = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            // The name is chosen before copying, so the destination never takes a known name; a
            // picked "alert.wav" gets a different name if "alert" or "ALERT" is already taken.
            string uniqueName = CreateUniqueSoundName(baseName, userSoundsPath);
            string destinationPath = Path.Combine(userSoundsPath, uniqueName + extension);

            try
            {
                // Overwrite is off, so an existing destination throws and the catch below returns
                // null instead of replacing that file.
                File.Copy(filePath, destinationPath, false);

                // The copy is checked again; an empty copy is deleted so no unusable file stays in
                // the User folder.
                SoundCacheEntry newSoundEntry = CreateSoundCacheEntryFromFile(destinationPath);
                if (newSoundEntry == null)
                {
                    try
                    {
                        File.Delete(destinationPath);
                    }
                    catch
                    {
                    }
                    return null;
                }

                // Stored under the unique name, not the original file name, so PlayAsync and
                // Delete must be called with the returned name.
                _soundsStorage.TryAdd(uniqueName, newSoundEntry);
                SoundsXAMLProvider.Add(uniqueName);

                return uniqueName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// System entries come first, flagged true, followed by _soundsStorage entries flagged
        /// false.
        /// </summary>
        public SoundInfo[] GetSounds()
        {
            return [.. _defaultSounds.Select(s => new SoundInfo(s.Key, true)).Concat(_soundsStorage.Select(s => new SoundInfo(s.Key, false)))];
        }

        public void Dispose()
        {
            DisposeCore(true);
        }

        /// <summary>
        /// The caches are cleared first, so calling it again reloads everything from disk instead
        /// of adding to what is cached.
        /// </summary>
        internal void Initialize()
        {
            ClearSoundCaches();

            string soundsPath = ProgramCore.SavingManager.SoundsPath;

            // Must come before loading, because EnumerateFiles throws when the Default or System
            // folder does not exist.
            EnsureSoundDirectoriesInitialized(soundsPath);

            LoadSoundsFromDirectory(soundsPath);

            LoadUserSoundPackFromSoundsRoot(soundsPath);

            // Rebuilt after both loads, so the shared list matches this instance's storage keys.
            SoundsXAMLProvider.Clear();
            SoundsXAMLProvider.AddRange(_soundsStorage.Keys);
        }

        /// <summary>
        /// Stops both the regular playback and the special playback that ends duration-limited User
        /// and Application sounds.
        /// </summary>
        internal void StopPreviewPlayback()
        {
            if (_isDisposed)
                return;

            Stop();
            ((WindowsPlayer)_soundPlayer).StopSpecialPlayback();
        }

        /// <summary>
        /// Default is loaded before User, so when both hold the same name, the Default file is the
        /// one kept in _soundsStorage.
        /// </summary>
        private void LoadSoundsFromDirectory(string soundsPath)
        {
            string defaultPath = Path.Combine(soundsPath, "Default");
            string? systemPath = Path.Combine(soundsPath, "System");

            // Files that are not .wav, are unreadable or are empty give null and are skipped.
            foreach (string filePath in Directory.EnumerateFiles(systemPath))
            {
                SoundCacheEntry? soundEntry = CreateSoundCacheEntryFromFile(filePath);

                if (soundEntry != null)
                    _defaultSounds.TryAdd(soundEntry.Name, soundEntry);
            }

            foreach (string filePath in Directory.EnumerateFiles(defaultPath))
            {
                SoundCacheEntry? soundEntry = CreateSoundCacheEntryFromFile(filePath);

                if (soundEntry != null)
                    _soundsStorage.TryAdd(soundEntry.Name, soundEntry);
            }
        }

        /// <summary>
        /// The User folder may be absent at load time; AddSound creates it on the first upload.
        /// </summary>
        private void LoadUserSoundPackFromSoundsRoot(string soundsPath)
        {
            string userPath = Path.Combine(soundsPath, "User");
            if (!Directory.Exists(userPath))
                return;

            foreach (string filePath in Directory.EnumerateFiles(userPath))
            {
                SoundCacheEntry? soundEntry = CreateSoundCacheEntryFromFile(filePath);
                if (soundEntry != null)
                    _soundsStorage.TryAdd(soundEntry.Name, soundEntry);
            }
        }

        /// <summary>
        /// These are the sources that PlayAsync throttles and sends through PlayMci.
        /// </summary>
        private static bool IsSystemTraderSignalSound(SoundSourceType sourceType)
        {
            return sourceType is SoundSourceType.Default or SoundSourceType.System;
        }

        private void ClearSoundCaches()
        {
            _defaultSounds.Clear();
            _soundsStorage.Clear();
        }

        private void EnsureSoundDirectoriesInitialized(string soundsPath)
        {
            Directory.CreateDirectory(soundsPath);

            string defaultPath = Path.Combine(soundsPath, "Default");
            string? systemPath = Path.Combine(soundsPath, "System");
            // Only a file with exactly this name suppresses seeding; other files matching the
            // prefix do not count and are removed when seeding finishes.
            string markerPath = Path.Combine(soundsPath, ".sounds-assets-initialized-v3.3");

            if (!File.Exists(markerPath))
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    $"Bundled sounds seed: marker missing at {markerPath}; copying assets to defaultPath={defaultPath} systemPath={systemPath}");

                Directory.CreateDirectory(defaultPath);
                // Default assets overwrite files of the same name, so each seeding puts the
                // bundled default sounds back over edited copies.
                int restored = RestoreAssetFilesToDirectory(DefaultSoundsAssetPath, defaultPath);
                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    string.Create(CultureInfo.InvariantCulture, $"Restored {restored} bundled default sound file(s) to {defaultPath}"));

                // System assets only add missing files and keep those already present.
                Directory.CreateDirectory(systemPath);
                (int systemCopied, int systemSkipped) systemSeed = RestoreSystemSoundsFromRuntimeAssets(systemPath);
                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    string.Create(CultureInfo.InvariantCulture, $"Bundled system sounds: {systemSeed.systemCopied} copied, " +
                    $"{systemSeed.systemSkipped} skipped (already on disk) at {systemPath}"));

                // Old marker files go first, then the current one is written; if writing it fails,
                // the whole copy runs again on the next Initialize.
                DeleteSoundsInitializationMarkerFiles(soundsPath);
                WriteSoundsInitializationMarkerFile(markerPath);
            }
            else
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    $"Sounds marker present at {markerPath}; skipping bundled copy (using existing files under {defaultPath} and {systemPath})");
                Directory.CreateDirectory(defaultPath);
                Directory.CreateDirectory(systemPath);
            }
        }

        /// <summary>
        /// I/O and asset errors here are not caught and propagate through Initialize.
        /// </summary>
        private static int RestoreAssetFilesToDirectory(string assetUri, string targetDirectory)
        {
            int copied = 0;
            IEnumerable<Uri> uris = AssetLoader.GetAssets(new Uri(assetUri), null);
            foreach (Uri uri in uris)
            {
                // The last URI segment is still percent-encoded, so "Sound%2010.wav" is unescaped
                // to "Sound 10.wav" before it becomes a path.
                string fileName = uri.Segments.LastOrDefault();

                if (string.IsNullOrWhiteSpace(fileName))
                    continue;

                fileName = Uri.UnescapeDataString(fileName);

                using Stream sourceStream = AssetLoader.Open(uri, null);
                using FileStream targetStream = new FileStream(Path.Combine(targetDirectory, fileName), FileMode.Create);

                // FileMode.Create truncates an existing file before the asset is copied into it.
                sourceStream.CopyTo(targetStream);
                copied++;
            }

            return copied;
        }

        /// <summary>
        /// Returns how many files were written and how many were left alone because a file of that
        /// name already existed.
        /// </summary>
        private static (int systemCopied, int systemSkipped) RestoreSystemSoundsFromRuntimeAssets(string systemSoundsPath)
        {
            int copied = 0;
            int skippedAlreadyOnDisk = 0;
            IEnumerable<Uri> uris = AssetLoader.GetAssets(new Uri(SystemSoundsAssetPath), null);
            foreach (Uri uri in uris)
            {
                // As in the default copy, the segment is unescaped, so the existence check and
                // the written file use the real name.
                string fileName = uri.Segments.LastOrDefault();

                if (string.IsNullOrWhiteSpace(fileName))
                    continue;

                fileName = Uri.UnescapeDataString(fileName);

                using Stream sourceStream = AssetLoader.Open(uri, null);
                string systemFilePath = Path.Combine(systemSoundsPath, fileName);

                // An existing file is kept even if its content differs from the asset.
                if (File.Exists(systemFilePath))
                {
                    skippedAlreadyOnDisk++;
                    continue;
                }

                using FileStream targetStream = new FileStream(systemFilePath, FileMode.Create);
                sourceStream.CopyTo(targetStream);
                copied++;
            }

            return (copied, skippedAlreadyOnDisk);
        }

        private static void DeleteSoundsInitializationMarkerFiles(string directoryPath)
        {
            try
            {
                // The wildcard also matches the current marker name; a failure is logged, and
                // seeding still goes on to write the new marker.
                foreach (string existingMarkerPath in Directory.GetFiles(directoryPath, ".sounds-assets-initialized*"))
                    File.Delete(existingMarkerPath);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsMarkerWriteFailed, ".sounds-assets-initialized", ex);
            }
        }

        /// <summary>
        /// Writes an empty file, since only its presence is checked; failures are logged and not
        /// rethrown.
        /// </summary>
        private static void WriteSoundsInitializationMarkerFile(string markerPath)
        {
            try
            {
                if (!File.Exists(markerPath))
                {
                    File.WriteAllText(markerPath, string.Empty);
                    ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                        $"Created sounds marker file at {markerPath}");
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsMarkerWriteFailed, markerPath, ex);
            }
        }

        /// <summary>
        /// Reads the whole file only to reject empty or unreadable files; the bytes are discarded
        /// and the entry keeps just the name and path.
        /// </summary>
        private static SoundCacheEntry? CreateSoundCacheEntryFromFile(string filePath)
        {
            if (!File.Exists(filePath) || !IsSupportedSoundFile(filePath))
                return null;

            byte[] fileBytes;
            try
            {
                fileBytes = File.ReadAllBytes(filePath);
            }
            catch
            {
                return null;
            }
            if (fileBytes.Length == 0)
                return null;

            // The key drops the extension, so "Sound 10.wav" and "Sound 10.WAV" in the Default and
            // User folders map to the same key.
            return new SoundCacheEntry(Path.GetFileNameWithoutExtension(filePath), filePath);
        }

        private string CreateUniqueSoundName(string baseName, string userSoundsPath)
        {
            // Compared case-insensitively, unlike the dictionaries, so a new name never differs
            // from an existing one only in letter case.
            HashSet<string> usedNames = new HashSet<string>(_defaultSounds.Keys, StringComparer.OrdinalIgnoreCase);
            usedNames.UnionWith(_soundsStorage.Keys);

            // Files on disk are counted too, which covers User files that exist but were not
            // cached, such as empty ones.
            foreach (string existingFile in Directory.EnumerateFiles(userSoundsPath))
            {
                if (IsSupportedSoundFile(existingFile))
                    usedNames.Add(Path.GetFileNameWithoutExtension(existingFile));
            }

            // The result comes from StringUtility.GenerateUniqueTitle, given the base name, the
            // taken names and a '-' character.
            return StringUtility.GenerateUniqueTitle(baseName, false, false, usedNames, '-');
        }

        /// <summary>
        /// Stop must run before _isDisposed is set, because Stop returns early once the flag is
        /// true; a second call returns at the first check.
        /// </summary>
        private void DisposeCore(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                Stop();
                ClearSoundCaches();
                _soundPlayer.Dispose();
            }

            // Set even when disposing is false, in which case nothing else changes.
            _isDisposed = true;
        }

        private void StopCore()
        {
            _soundPlayer.Stop();
        }

        /// <summary>
        /// Only the extension counts, ignoring case: "a.WAV" passes, while "a.wav.bak" and files
        /// without an extension do not.
        /// </summary>
        private static bool IsSupportedSoundFile(string filePath)
        {
            return Path.GetExtension(filePath).Equals(".wav", StringComparison.OrdinalIgnoreCase);
        }
    }
}
