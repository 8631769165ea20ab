/*
 * Immutable wrapper that holds a voice's name.
 */
namespace TradeApp.Models.Configuration;

public readonly struct VoiceInfo
{
    readonly string name;

    public VoiceInfo(string name)
    {
        this.name = name;
    }

    public string Name => name;
}
