/*
 * Platform kinds with explicitly assigned numbers, which stay fixed if members are reordered, and
 * a Description each.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum OperatingSystem
    {
        [Description("unknown")]
        Unknown = 0,
        [Description("win_x64")]
        Windows = 5,
        [Description("mac_x64")]
        MacOSx64 = 96,
        [Description("mac_arm64")]
        MacOSarm64 = 160
    }
}
