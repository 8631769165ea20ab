using System.Runtime.InteropServices;

namespace TradeApp.Core.Utils.Native.Win;

/// <summary>
/// The Desktop Window Manager calls that WinWindowCloaking and WinBorderlessWindows make.
/// </summary>
internal static class WinDwm
{
    internal const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    internal const int DWMWA_CLOAK = 13;
    internal const int DWMWCP_ROUND = 2;

    /// <summary>
    /// The native call reads the four ints by position, so their order must stay Left, Right, Top,
    /// Bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MARGINS
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

    /// <summary>
    /// The status code is discarded, so a failed call leaves the window as it was and nothing is
    /// reported.
    /// </summary>
    internal static void SetAttribute(IntPtr hwnd, int attribute, int value)
        => _ = DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
}
