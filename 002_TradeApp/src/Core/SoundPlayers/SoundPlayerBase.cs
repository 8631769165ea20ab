/*
 * Base class for sound players: Play hands a sound to the subclass's StartPlayback and logs any
 * exception instead of letting it escape. Stop and Dispose only call StopPlayback while the player
 * is not yet disposed and playback is active.
 */
using System;
using TradeApp.Core.Enums;
using TradeApp.Models.Notification;

namespace TradeApp.Core.SoundPlayers;

internal abstract class SoundPlayerBase : IDisposable
{
    private bool _disposed;

    internal abstract bool TryValidateSoundFileForPlayback(string filePath, out Exception failure);

    protected abstract bool  HasActivePlayback { get; }

    protected abstract void StartPlayback(SoundCacheEntry sound, SoundSourceType sourceType);

    protected abstract void StopPlayback();

    public void Play(SoundCacheEntry sound, SoundSourceType sourceType)
    {
        try
        {
            StartPlayback(sound, sourceType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.SoundProviderIssue, nameof(SoundCacheEntry), ex);
        }
    }

    public void Stop()
    {
        if (_disposed) return;
        if (!HasActivePlayback) return;

        StopPlayback();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        // Stop must run before _disposed is set, because Stop returns early once the flag is true.
        if (disposing)
            Stop();

        _disposed = true;
    }
}
