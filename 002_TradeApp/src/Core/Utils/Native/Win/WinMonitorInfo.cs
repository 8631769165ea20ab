using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace TradeApp.Core.Utils.Native.Win;

/// <summary>
/// The number Windows gives a display (the n of "\\.\DISPLAYn"), as its display settings show it.
/// </summary>
internal static partial class WinMonitorInfo
{
    private const int CCHDEVICENAME = 32;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left, top, right, bottom;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX info);

    /// <summary>
    /// 0 when the number is not known (not Windows, no handle, or a name without a number).
    /// </summary>
    internal static int GetMonitorNumber(Screen screen)
    {
        if (!OperatingSystem.IsWindows() || screen.TryGetPlatformHandle() is not { } handle || handle.Handle == IntPtr.Zero)
            return 0;

        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        if (!GetMonitorInfo(handle.Handle, ref info) || info.szDevice is null)
            return 0;

        var digits = new string(info.szDevice.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        return int.TryParse(digits, out var number) ? number : 0;
    }
}
