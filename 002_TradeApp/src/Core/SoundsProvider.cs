/*
 * Keeps a catalogue of WAV sounds stored under the saving manager's sounds folder and plays them
 * through a player chosen for the operating system. On first run, tracked by a marker file,
 * bundled assets are copied into the Default and System subfolders. Then System files fill one
 * dictionary, and Default and User files fill another, each keyed by file name without extension.
 * Added or uploaded files are checked by the player, copied into User under a name not already
 * taken, and mirrored into a static name list. PlayAsync looks up a name, may throttle it, and
 * plays it on the thread pool; after Dispose, Stop does nothing.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using System.Runtime.CompilerServices;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.SoundPlayers;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;


namespace TradeApp.Core
{
    internal sealed class SoundsProvider : IDisposable
    {
        internal const string DefaultDisconnectedSoundAsset = "SoftIncorrect";
        internal const string DefaultNewKlineSoundAsset = "Sound 10";
        internal const string DefaultBigDealSoundAsset = "Sound 1";
        internal const string DefaultBigSizeSoundAsset = "Sound 2";
        internal const string DefaultPlaceOrderSoundAsset = "Sound 5";
        internal const string DefaultOrderExecutionSoundAsset = "Sound 6";
        internal const string DefaultSignalLevelSoundAsset = "Sound 7";
        internal const string DefaultCloseOrderSoundAsset = "Sound 9";
        internal const string DefaultListingSoundAsset = "Sound 4";
        internal const string DefaultExchangeConnectSoundAsset = "Sound 8";
        internal const string DefaultAlertSoundAsset = "Sound 11";
        internal const string DefaultBreakingAlertSoundAsset = "Sound 12";

        /// <summary>
        /// Shared by every instance: Initialize replaces its contents with the user dictionary's
        /// keys, so Default sounds are listed too, and AddSound and Delete keep it in step with
        /// that dictionary.
        /// </summary>
        public static List<string> SoundsXAMLProvider { get; } = [];
        
        private readonly SoundPlayerBase _soundPlayer;
        /// <summary>
        /// Filled only from the System folder; keys are compared ordinally and are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, SoundCacheEntry> _systemSounds;
        /// <summary>
        /// Holds entries from both the Default and User folders; on a duplicate name, TryAdd keeps
        /// whichever entry was loaded first.
        /// </summary>
        private readonly Dictionary<string, SoundCacheEntry> _userSounds;

        /// <summary>
        /// Unix milliseconds of the last accepted play. Every accepted play updates it, whatever
        /// its type, so any sound also holds back a throttled one for the next second.
        /// </summary>
        private long _lastPlayTime;
        private bool _disposed;


        public SoundsProvider()
        {
            _systemSounds = new Dictionary<string, SoundCacheEntry>(StringComparer.Ordinal);
            _userSounds = new Dictionary<string, SoundCacheEntry>(StringComparer.Ordinal);
            // WindowsPlayer is used on Windows and LinuxPlayer on every other OS.
            _soundPlayer = System.OperatingSystem.IsWindows() ? new WindowsPlayer() : new LinuxPlayer();

            // Initialize reads ProgramCore.SavingManager, so that must be ready before
            // construction.
            Initialize();
        }


        /// <summary>
        /// Returns (false, null) when no top level is found, the picker returns no file or AddSound
        /// rejects the file; otherwise returns (true, stored name). Only the first picked file is
        /// used.
        /// </summary>
        public async Task<(bool Value, string UploadedName)> UploadNewSoundAsync()
        {
            var options = new FilePickerOpenOptions()
            {
                Title = ProgramCore.Localizer["UploadSound"],
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Audio")
                    {
                        Patterns = ["*.wav"]
                    }
                ]
            };

            var topLevel = TopLevel.GetTopLevel(ProgramCore.DockingManager.ActiveWindow?.MainWindow);

            // Without a top level there is no storage provider to open the picker with.
            if (topLevel is null) return (false, null);

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(options).ConfigureAwait(false);

            if (files.Any() == false) return (false, null);

            var file = files[0];
            
            // Passing true makes a file that fails playback validation also show a toast, on top
            // of the log entry.
            string name = AddSound(file.Path.LocalPath, notifyIfFileCannotPlay: true);

            return (name is not null, name);
        }

        /// <summary>
        /// Returns a completed task without playing when the name is blank, found in neither
        /// dictionary, or throttled. Otherwise returns the task that plays and, if a maximum
        /// duration is given, later stops the player.
        /// </summary>
        public Task PlayAsync(SoundSourceType sourceType, string fileName, TimeSpan? maximumPlaybackDuration = null)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return Task.CompletedTask;
            }

            SoundCacheEntry sound = null;

            // System sounds are checked first, so a system name hides a user sound with the same
            // key.
            if (_systemSounds.TryGetValue(fileName, out var systemSoundInstance))
            {
                sound = systemSoundInstance;
            }
            else if (_userSounds.TryGetValue(fileName, out var userSoundInstance))
            {
                sound = userSoundInstance;
            }

            if (sound is null)
            {
                return Task.CompletedTask;
            }

            long now = TradingSystem.TradingCore.GetFastUnixTimeMs();

            // Only FiveMillion and FiftyThousand sources are throttled. Example: last play at
            // 10,000 ms and a FiveMillion request at 11,000 gives 10,000 + 1000 >= 11,000, so it
            // is skipped; at 11,001 it plays.
            if (Is5M50KLevelType(sourceType) && _lastPlayTime + 1000 >= now)
            {
                return Task.CompletedTask;
            }

            // Set before the background work starts, so a second request arriving during playback
            // is already measured against this time.
            _lastPlayTime = now;

            // Playback runs on the thread pool, so the caller is not blocked. With a duration, the
            // player's Stop is called once the delay has passed.
            return Task.Run(async () =>
            {
                _soundPlayer.Play(sound, sourceType);
                
                if (maximumPlaybackDuration.HasValue)
                {
                    await Task.Delay(maximumPlaybackDuration.Value).ConfigureAwait(false);
                    _soundPlayer.Stop();
                }
            });
        }

        /// <summary>
        /// Does nothing after disposal, so the disposed player is never called.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
            {
                return;
            }

            StopPlayback();
        }

        internal void StopPreviewPlayback()
        {
            if (_disposed)
                return;

            // Stops normal playback and also the Windows player's limited-duration playback.
            Stop();
            (_soundPlayer as WindowsPlayer)?.StopSpecialPlayback();
        }

        /// <summary>
        /// Only the user dictionary is searched, so system names are ignored while Default sounds
        /// can be deleted, along with their files. A failed file delete is swallowed, and the entry
        /// still leaves both the cache and the name list.
        /// </summary>
        public void Delete(string name)
        {
            if (!_userSounds.TryGetValue(name, out var soundInstance))
            {
                return;
            }

            try
            {
                if (soundInstance.DiskPath is not null && File.Exists(soundInstance.DiskPath))
                {
                    File.Delete(soundInstance.DiskPath);
                }
            }
            catch
            {
            }

            _ = _userSounds.Remove(name);
            SoundsXAMLProvider.Remove(name);
        }

        /// <summary>
        /// Returns the stored name, or null when the file is missing, is not .wav, fails the
        /// player's validation, cannot be copied, or yields an empty copy. Validation failure is
        /// logged; a toast is shown only when notifyIfFileCannotPlay is set.
        /// </summary>
        public string AddSound(string filePath, bool notifyIfFileCannotPlay = false)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            if (!IsWavPath(filePath))
            {
                return null;
            }

            if (!_soundPlayer.TryValidateSoundFileForPlayback(filePath, out var playbackValidationError))
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundProviderIssue,
                    playbackValidationError?.Message ?? "Sound file playback validation failed.",
                    playbackValidationError);

                if (notifyIfFileCannotPlay)
                {
                    ProgramCore.Notifier.PublishToast(AppNotification.SoundUploadFileCannotPlay);
                }

                return null;
            }

            string userSoundsPath = Path.Combine(ProgramCore.SavingManager.SoundsPath, "User");

            // Creates the User folder on first use; LoadUserSounds skips it while it does not
            // exist.
            _ = Directory.CreateDirectory(userSoundsPath);

            string originalName = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            // The name is chosen against the loaded names and the .wav files already in the User
            // folder, so the copy below does not collide with a known file.
            string uniqueName = GetUniqueName(originalName, userSoundsPath);

            string destinationPath = Path.Combine(userSoundsPath, uniqueName + extension);

            try
            {
                // overwrite: false makes a clash with a file that appeared meanwhile throw, which
                // the outer catch turns into null.
                File.Copy(filePath, destinationPath, overwrite: false);

                // Checks that the copy exists and is not empty; a rejected copy is deleted so no
                // orphan file is left in User.
                var entry = CreateSoundCacheEntry(destinationPath);

                if (entry is null)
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

                // The key is the destination file name without extension, the same key
                // LoadUserSounds will produce for this file on the next start.
                _ = _userSounds.TryAdd(uniqueName, entry);
                SoundsXAMLProvider.Add(uniqueName);

                return uniqueName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// System sounds come first, then user sounds, each in its dictionary's enumeration order.
        /// </summary>
        public SoundInfo[] GetSounds() => _systemSounds.Select(s => new SoundInfo(s.Key, isSystem: true))
            .Concat(_userSounds.Select(s => new SoundInfo(s.Key, isSystem: false)))
            .ToArray();

        public void Dispose()
        {
            Dispose(isDisposing: true);
        }

        /// <summary>
        /// Can be re-run because both caches are cleared first. Load runs before LoadUserSounds, so
        /// a Default sound wins over a User sound with the same name.
        /// </summary>
        internal void Initialize()
        {
            ClearSoundCaches();
            Load(ProgramCore.SavingManager.SoundsPath);
            LoadUserSounds(ProgramCore.SavingManager.SoundsPath);

            SoundsXAMLProvider.Clear();
            SoundsXAMLProvider.AddRange(_userSounds.Keys);
        }

        private static bool Is5M50KLevelType(SoundSourceType sourceType)
        {
            return sourceType is 
                SoundSourceType.FiveMillion or
                SoundSourceType.FiftyThousand;
        }

        /// <summary>
        /// The extension check ignores case, so ".WAV" passes; a path with no extension gives an
        /// empty string and fails.
        /// </summary>
        private static bool IsWavPath(string path)
        {
            string ext = Path.GetExtension(path);

            return ext.Equals(".wav", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for a missing, non-.wav, unreadable or zero-length file. The bytes are read
        /// only for these checks; the entry keeps just the name and path.
        /// </summary>
        private static SoundCacheEntry CreateSoundCacheEntry(string diskPath)
        {
            if (!File.Exists(diskPath))
            {
                return null;
            }

            if (!IsWavPath(diskPath))
            {
                return null;
            }

            byte[] data;

            try
            {
                data = File.ReadAllBytes(diskPath);
            }
            catch
            {
                return null;
            }

            if (data.Length == 0)
            {
                return null;
            }

            string name = Path.GetFileNameWithoutExtension(diskPath);

            return new SoundCacheEntry(name, diskPath);
        }

        /// <summary>
        /// Copies bundled system sounds into systemPath but never replaces a file that already
        /// exists. Returns how many files were copied and how many were skipped.
        /// </summary>
        private static (int Copied, int Skipped) CopySystemSoundsFromAssets(string systemPath)
        {
            var assets = AssetLoader.GetAssets(new Uri(@"avares://TradeApp/Assets/SystemSound"), null);

            int copied = 0;
            int skipped = 0;

            foreach (var asset in assets)
            {
                string fileName = asset.Segments.LastOrDefault();

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                // Asset URIs hold escaped characters (e.g. %20): the sound is known by its real name.
                fileName = Uri.UnescapeDataString(fileName);

                using var fromStream = AssetLoader.Open(asset);

                string targetPath = Path.Combine(systemPath, fileName);

                if (File.Exists(targetPath))
                {
                    // User (or a previous install) already has a copy with this exact name on disk.
                    // Keep it so a manifest change cannot silently replace their file.
                    skipped++;
                    continue;
                }

                // FileMode.Create is only reached when the target does not exist, because of the
                // check above.
                using var toStream = new FileStream(targetPath, FileMode.Create);

                fromStream.CopyTo(toStream);
                copied++;
            }

            return (copied, skipped);
        }

        /// <summary>
        /// Unlike the system copy, this one uses FileMode.Create with no existence check, so each
        /// seeding run overwrites same-named files in the Default folder.
        /// </summary>
        private static int CopyDefaultSoundsFromAssets(string targetPath)
        {
            var assets = AssetLoader.GetAssets(new Uri(@"avares://TradeApp/Assets/Sound"), null);

            int copied = 0;

            foreach (var asset in assets)
            {
                string fileName = asset.Segments.LastOrDefault();

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                // Asset URIs may hold escaped characters (e.g. %20); restore them for the file name.
                fileName = Uri.UnescapeDataString(fileName);

                using var fromStream = AssetLoader.Open(asset);
                using var toStream = new FileStream(Path.Combine(targetPath, fileName), FileMode.Create);

                fromStream.CopyTo(toStream);
                copied++;
            }

            return copied;
        }

        /// <summary>
        /// Deletes every file whose name begins with the marker prefix. Since this runs only while
        /// the v2 marker is missing, it clears older markers before the new one is written. The
        /// first failure stops the loop and is logged.
        /// </summary>
        private static void RemoveSoundsInitializationMarkers(string soundsRoot)
        {
            try
            {
                foreach (string f in Directory.GetFiles(soundsRoot, ".sounds-assets-initialized*"))
                {
                    File.Delete(f);
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsMarkerWriteFailed,
                    ".sounds-assets-initialized", ex);
            }
        }

        /// <summary>
        /// Writes an empty file only if none exists. A failed write is logged, and the next
        /// Initialize then seeds the assets again.
        /// </summary>
        private static void WriteSoundsInitializationMarker(string markerPath)
        {
            try
            {
                if (!File.Exists(markerPath))
                {
                    File.WriteAllText(markerPath, string.Empty);

                    ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                        "Created sounds marker file at " + markerPath);
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsMarkerWriteFailed,
                    markerPath, ex);
            }
        }

        private void Load(string soundsPath)
        {
            Directory.CreateDirectory(soundsPath);

            string defaultPath = Path.Combine(soundsPath, "Default");
            string systemPath = Path.Combine(soundsPath, "System");
            // New marker so existing installs re-run the bundled copy and pick up new filenames;
            // the old marker is removed below.
            string markerPath = Path.Combine(soundsPath, ".sounds-assets-initialized-v2");

            // Seeding order: Default copy, System copy, removal of old markers, then the new
            // marker. An exception from either copy leaves Load before the marker is written, so
            // seeding is retried next time.
            if (!File.Exists(markerPath))
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    $"Bundled sounds seed: marker missing at {markerPath}; copying assets to " +
                    $"defaultPath={defaultPath} systemPath={systemPath}");

                _ = Directory.CreateDirectory(defaultPath);

                int copiedDefaultSounds = CopyDefaultSoundsFromAssets(defaultPath);

                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    $"Restored {copiedDefaultSounds} bundled default sound file(s) to {defaultPath}");

                _ = Directory.CreateDirectory(systemPath);

                var (systemCopied, systemSkipped) = CopySystemSoundsFromAssets(systemPath);

                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    $"Bundled system sounds: {systemCopied} copied, {systemSkipped} skipped (already on disk) at {systemPath}");

                RemoveSoundsInitializationMarkers(soundsPath);
                WriteSoundsInitializationMarker(markerPath);
            }
            else
            {
                ProgramCore.LogManager.Logging(AppNotification.SoundsInitializationDiagnostic,
                    $"Sounds marker present at {markerPath}; skipping bundled copy " +
                    $"(using existing files under {defaultPath} and {systemPath})");

                // Both folders are ensured even when seeding is skipped, so the enumerations below
                // do not hit a missing directory.
                _ = Directory.CreateDirectory(defaultPath);
                _ = Directory.CreateDirectory(systemPath);
            }

            // Files that CreateSoundCacheEntry rejects, such as non-.wav or empty files, are left
            // out of the cache.
            foreach (string filePath in Directory.EnumerateFiles(systemPath))
            {
                SoundCacheEntry entry = CreateSoundCacheEntry(filePath);

                if (entry is not null)
                {
                    _ = _systemSounds.TryAdd(entry.Name, entry);
                }
            }

            // Default sounds go into the user dictionary, which lets Delete remove them and puts
            // them in the static name list.
            foreach (string filePath in Directory.EnumerateFiles(defaultPath))
            {
                SoundCacheEntry entry = CreateSoundCacheEntry(filePath);

                if (entry is not null)
                {
                    _ = _userSounds.TryAdd(entry.Name, entry);
                }
            }
        }

        private void LoadUserSounds(string soundsPath)
        {
            string userSoundsPath = Path.Combine(soundsPath, "User");

            if (!Directory.Exists(userSoundsPath))
            {
                return;
            }

            foreach (string filePath in Directory.EnumerateFiles(userSoundsPath))
            {
                SoundCacheEntry entry = CreateSoundCacheEntry(filePath);

                if (entry is not null)
                {
                    _ = _userSounds.TryAdd(entry.Name, entry);
                }
            }
        }

        private void ClearSoundCaches()
        {
            _systemSounds.Clear();
            _userSounds.Clear();
        }

        /// <summary>
        /// Merges system keys, user keys and the .wav files in the folder into one case-insensitive
        /// set, so "Alert" and "alert" count as taken by each other. The set and the '-' separator
        /// are passed to GenerateUniqueTitle.
        /// </summary>
        private string GetUniqueName(string originalName, string existingFolderPath)
        {
            var names = new HashSet<string>(_systemSounds.Keys, StringComparer.OrdinalIgnoreCase);

            names.UnionWith(_userSounds.Keys);

            foreach (string filePath in Directory.EnumerateFiles(existingFolderPath))
            {
                if (IsWavPath(filePath))
                {
                    names.Add(Path.GetFileNameWithoutExtension(filePath));
                }
            }

            return StringUtility.GenerateUniqueTitle(originalName, false, false, names, '-');
        }

        /// <summary>
        /// _disposed is set only after Stop, so Stop still reaches the player during disposal. The
        /// player is disposed last, after the caches are cleared.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (_disposed)
            {
                return;
            }

            if (isDisposing)
            {
                Stop();
                ClearSoundCaches();

                _soundPlayer.Dispose();
            }

            _disposed = true;
        }

        private void StopPlayback()
        {
            _soundPlayer.Stop();
        }
    }
}
