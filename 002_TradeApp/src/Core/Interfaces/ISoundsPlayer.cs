namespace TradeApp.Core.Interfaces;

/// <summary>
/// Describes a means to play a sounds.
/// </summary>
internal interface ISoundsPlayer
{
    /// <summary>
    /// Starts playing a specified sound file.
    /// </summary>
    /// <param name="filePath">The path to the sound file to play.</param>
    void Play(string filePath);
}
