/*
 * Plays notification sounds on Windows through winmm. Built-in and external sounds use
 * asynchronous PlaySound, and other sounds use MCI under a single alias. The MCI state is static,
 * so only one MCI playback exists process-wide: MciOwner records which instance holds the alias,
 * and the Generation counter lets newer requests and stops cancel queued plays and expiration
 * timers. MCI commands must run on the Avalonia UI thread, so all MCI work is marshalled there and
 * done under PlaybackSync.
 */
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Threading;
using TradeApp.Core.Enums;
using TradeApp.Models.Notification;

namespace TradeApp.Core.SoundPlayers;

internal sealed class WindowsPlayer : SoundPlayerBase
{
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_FILENAME = 0x00020000;
    /// <summary>
    /// The open and play commands spell this alias out literally, so renaming it means changing
    /// those strings too.
    /// </summary>
    private const string MciAlias = "TradeAppPlayback";

    private static readonly Lock PlaybackSync = new();
    private static volatile WindowsPlayer? MciOwner;
    private static CancellationTokenSource? ExpirationCancellation;
    /// <summary>
    /// Bumped by every MCI play request and by each owner stop; queued plays and timers compare the
    /// value they captured and do nothing if it has moved on.
    /// </summary>
    private static long Generation;
    private volatile bool IsDisposalRequested;
    private volatile bool IsSpecialPlaying;

    [DllImport("winmm.dll", EntryPoint = "PlaySound", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, nint module, uint flags);

    [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? returnValue, int returnLength,
        nint callback);

    /// <summary>
    /// True while a PlaySound sound is flagged or while this instance owns the shared MCI alias.
    /// </summary>
    protected override bool HasActivePlayback
    {
        get => IsSpecialPlaying || ReferenceEquals(MciOwner, this);
    }

    internal override bool TryValidateSoundFileForPlayback(string filePath, out Exception? failure)
    {
        failure = null;
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
        {
            failure = new System.IO.FileNotFoundException("Sound file not found.", filePath);
            return false;
        }

        if (!System.IO.Path.GetExtension(filePath).Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            failure = new NotSupportedException("Only WAV is supported.");
            return false;
        }

        try
        {
            using var player = new SoundPlayer(filePath);
            // Loading the file through SoundPlayer confirms it can be read as WAV; any load
            // exception is returned as the failure.
            player.Load();
            return true;
        }
        catch (Exception ex)
        {
            failure = ex;
            return false;
        }
    }

    internal Task PlayMci(SoundCacheEntry sound, TimeSpan? maximumPlaybackDuration = null)
    {
        if (IsDisposalRequested) return Task.CompletedTask;
        // The generation is taken before dispatching, so if a later request arrives while this one
        // is still queued, this one is dropped.
        var generation = Interlocked.Increment(ref Generation);

        if (Dispatcher.UIThread.CheckAccess()) return PlayMciOnDispatcher(sound, maximumPlaybackDuration, generation);
        return Dispatcher.UIThread.Invoke(() => PlayMciOnDispatcher(sound, maximumPlaybackDuration, generation));
    }

    internal void StopSpecialPlayback()
    {
        // Calling PlaySound with a null sound stops any waveform sound that PlaySound is currently
        // playing.
        PlaySound(null, IntPtr.Zero, 0);
    }

    protected override void StartPlayback(SoundCacheEntry sound, SoundSourceType sourceType)
    {
        if (IsDisposalRequested) return;

        if (sourceType is SoundSourceType.BuiltIn or SoundSourceType.External)
        {
            IsSpecialPlaying = true;
            PlaySound(sound.DiskPath, IntPtr.Zero, SND_ASYNC | SND_FILENAME);
            return;
        }
        // The task from PlayMci is not awaited, because this path passes no maximum duration.
        PlayMci(sound);
    }

    protected override void StopPlayback()
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            lock (PlaybackSync)
            {
                var wasSpecialPlaying = IsSpecialPlaying;
                IsSpecialPlaying = false;
                if (wasSpecialPlaying) StopSpecialPlayback();
                // Only the owning instance may stop MCI, so stopping one player leaves another
                // player's MCI sound running.
                if (!ReferenceEquals(MciOwner, this)) return;
                Interlocked.Increment(ref Generation);
                CancelExpiration();
                StopMci();
            }
        });
    }

    protected override void Dispose(bool disposing)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            lock (PlaybackSync)
            {
                if (IsDisposalRequested) return;
                if (disposing)
                {
                    StopPlayback();
                    StopSpecialPlayback();
                }

                IsDisposalRequested = true;
                base.Dispose(disposing);
            }
        });
        base.Dispose(disposing);
    }

    private Task PlayMciOnDispatcher(SoundCacheEntry sound, TimeSpan? maximumPlaybackDuration, long generation)
    {
        lock (PlaybackSync)
        {
            if (IsDisposalRequested || generation != Volatile.Read(in Generation))
                return Task.CompletedTask;

            CancelExpiration();
            // Closes the alias whoever owns it; if the close fails, the alias is still open, so
            // the new open would conflict.
            if (!StopMci()) return Task.CompletedTask;

            var command = $"open \"{sound.DiskPath}\" type waveaudio alias TradeAppPlayback";
            if (!SendMci(command)) return Task.CompletedTask;

            // The owner is set before play so that a failing play can close the alias through
            // StopMci.
            MciOwner = this;
            const string playCommand = "play TradeAppPlayback from 0";
            if (!SendMci(playCommand))
            {
                StopMci();
                return Task.CompletedTask;
            }

            IsSpecialPlaying = true;
            if (maximumPlaybackDuration == null) return Task.CompletedTask;

            var cancellation = new CancellationTokenSource();
            ExpirationCancellation = cancellation;
            // The returned task ends when the duration elapses or when a later play or stop
            // cancels the timer.
            return ExpireMciPlaybackAsync(maximumPlaybackDuration.Value, generation, cancellation);
        }
    }

    private static void CancelExpiration()
    {
        var cancellation = ExpirationCancellation;
        ExpirationCancellation = null;
        cancellation?.Cancel();
    }

    private static bool StopMci()
    {
        var owner = MciOwner;
        if (owner == null) return true;

        var command = $"stop {MciAlias}";
        // A failure of stop is only logged; only the close result decides whether ownership is
        // released.
        SendMci(command);

        command = $"close {MciAlias}";
        if (!SendMci(command)) return false;

        MciOwner = null;
        return true;
    }

    private static bool SendMci(string command)
    {
        Dispatcher.UIThread.VerifyAccess();
        var error = mciSendString(command, null, 0, IntPtr.Zero);
        if (error == 0) return true;

        // Only the command verb is logged, for example "open" from the open command, without the
        // file path.
        var commandName = command.Split(' ', 2)[0];
        ProgramCore.LogManager.Logging(AppNotification.SoundProviderIssue, nameof(WindowsPlayer),
            new InvalidOperationException($"MCI {commandName} failed with error {error}."));
        return false;
    }

    private static async Task ExpireMciPlaybackAsync(TimeSpan duration, long generation,
        CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(duration, cancellation.Token).ConfigureAwait(false);
            Dispatcher.UIThread.Invoke(() =>
            {
                lock (PlaybackSync)
                {
                    // A newer play or stop after this timer started means the current MCI sound is
                    // not the one this timer was started for.
                    if (generation != Volatile.Read(in Generation)) return;
                    ExpirationCancellation = null;
                    StopMci();
                }
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            lock (PlaybackSync)
            {
                // The field is cleared only if it still refers to this source, so a newer play's
                // timer is not lost.
                if (ReferenceEquals(ExpirationCancellation, cancellation))
                    ExpirationCancellation = null;
                cancellation.Dispose();
            }
        }
    }
}
