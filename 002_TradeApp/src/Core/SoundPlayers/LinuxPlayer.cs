using System.Diagnostics;
using TradeApp.Core.Enums;

namespace TradeApp.Core.SoundPlayers;

/// <summary>
/// Plays WAV files where the Windows player cannot, through the first outside player found on the
/// PATH (PulseAudio/PipeWire paplay or pw-play, ALSA aplay, macOS afplay). One sound at a time: a
/// new sound stops the one playing.
/// </summary>
internal sealed class LinuxPlayer : SoundPlayerBase
{
    private static readonly string[] Players = ["paplay", "pw-play", "aplay", "afplay"];

    /// <summary>
    /// PATH is searched only once per process. A player installed later is not found until restart,
    /// and an empty PATH makes every StartPlayback throw.
    /// </summary>
    private static readonly Lazy<string?> PlayerPath = new(FindPlayer);

    private readonly Lock _lock = new();
    private Process? _process;

    protected override bool HasActivePlayback
    {
        get
        {
            using var scope = _lock.EnterScope();
            return _process is { HasExited: false };
        }
    }

    internal override bool TryValidateSoundFileForPlayback(string filePath, out Exception? failure)
    {
        failure = null;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            failure = new FileNotFoundException("Sound file not found.", filePath);
            return false;
        }

        if (!Path.GetExtension(filePath).Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            failure = new NotSupportedException("Only WAV is supported.");
            return false;
        }

        // A WAV file starts with "RIFF", its size, then "WAVE".
        Span<byte> header = stackalloc byte[12];
        // Open and read errors are returned through failure and not thrown.
        try
        {
            using var stream = File.OpenRead(filePath);
            // A file shorter than 12 bytes fails the length check and is reported as not WAV.
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                && header[..4].SequenceEqual("RIFF"u8) && header[8..].SequenceEqual("WAVE"u8))
                return true;

            failure = new InvalidDataException("The file is not a WAV file.");
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        return false;
    }

    protected override void StartPlayback(SoundCacheEntry sound, SoundSourceType sourceType)
    {
        var player = PlayerPath.Value
            ?? throw new PlatformNotSupportedException("No sound player (paplay, pw-play, aplay, afplay) was found.");

        var start = new ProcessStartInfo(player)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // -q silences aplay's status messages.
        if (Path.GetFileName(player) == "aplay")
            start.ArgumentList.Add("-q");
        start.ArgumentList.Add(sound.DiskPath);

        // Stopping the old process and starting the new one under one lock keeps two sounds from
        // overlapping.
        using var scope = _lock.EnterScope();
        StopProcess();
        _process = Process.Start(start);
    }

    protected override void StopPlayback()
    {
        using var scope = _lock.EnterScope();
        StopProcess();
    }

    private void StopProcess()
    {
        if (_process is null)
            return;

        try
        {
            // The process can exit between this check and Kill, and the catch below covers that.
            if (!_process.HasExited)
                _process.Kill();
        }
        catch (InvalidOperationException)
        {
            // Already ended.
        }

        _process.Dispose();
        _process = null;
    }

    private static string? FindPlayer()
    {
        var path = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator) ?? [];
        // The order of the Players array wins over the PATH order: paplay in any folder is chosen
        // before pw-play in an earlier folder.
        return Players
            .SelectMany(player => path.Select(folder => Path.Combine(folder, player)))
            .FirstOrDefault(File.Exists);
    }
}
