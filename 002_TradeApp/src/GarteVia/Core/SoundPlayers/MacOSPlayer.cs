/*
 * Plays sound files through two NetCoreAudio players: a main one, whose playing state feeds the
 * base class's active-playback check and which StopPlayback halts, and a special one stopped only
 * on request or disposal. Files must exist, be non-empty and end in .wav before playback.
 */
using TradeApp.Core.SoundPlayers;
using System;
using System.IO;

namespace GarteVia.Core.SoundPlayers;

internal sealed class MacOSPlayer : SoundPlayerBase {
    private readonly NetCoreAudio.Player _mainPlayer;

    private readonly NetCoreAudio.Player _specialPlayer;

    /// <summary>
    /// Only the main player counts, so sounds on the special player never show as active playback.
    /// </summary>
    protected override bool HasActivePlayback => _mainPlayer.Playing;

    public MacOSPlayer() {
        _mainPlayer = new NetCoreAudio.Player();
        _specialPlayer = new NetCoreAudio.Player();
    }

    internal void StopSpecialPlayback() => _specialPlayer.Stop();

    internal override bool TryValidateSoundFileForPlayback(string filePath, out Exception failure) {
        failure = null;

        FileInfo fileInfo = new FileInfo(filePath);
        // A zero-length file is reported as not found, just like a missing one.
        if (!fileInfo.Exists || fileInfo.Length == 0) {
            failure = new FileNotFoundException("Sound file not found.", filePath);

            return false;
        }

        // Only the extension is checked, not the contents, so "alert.WAV" passes.
        if (!Path.GetExtension(filePath).Equals(".wav", StringComparison.OrdinalIgnoreCase)) {
            failure = new NotSupportedException("Only WAV is supported.");

            return false;
        }

        return true;
    }

    /// <summary>
    /// Only GarteVia10 and GarteVia11 go to the special player, so they can sound alongside
    /// main-channel playback without being cut off by StopPlayback.
    /// </summary>
    protected override void StartPlayback(SoundCacheEntry sound, Enums.SoundSourceType sourceType) =>
        (sourceType is Enums.SoundSourceType.GarteVia10 or Enums.SoundSourceType.GarteVia11
            ? _specialPlayer
            : _mainPlayer).Play(sound.DiskPath);

    protected override void StopPlayback() {
        try {
            _mainPlayer.Stop();
        }
        catch {
            // игнорируем
        }
    }

    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);

        // The special player is stopped only on managed disposal, after base disposal has run.
        if (disposing) {
            StopSpecialPlayback();
        }
    }
}
