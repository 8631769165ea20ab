/*
 * Holds a sound's name together with its path on disk.
 */
using TradeApp.Core.Enums;

namespace TradeApp.Core.SoundPlayers;

internal sealed class SoundCacheEntry(string name, string diskPath)
{
    public string Name { get; } = name;
    public string DiskPath { get; } = diskPath;
}
