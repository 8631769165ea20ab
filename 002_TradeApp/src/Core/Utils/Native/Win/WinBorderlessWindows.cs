/*
 * Registers, once per process and only on Windows, a handler that runs as each window opens and
 * asks the compositor (WinDwm) for rounded corners and a one-pixel frame extension.
 */
using Avalonia.Controls;

namespace TradeApp.Core.Utils.Native.Win;

/// <summary>
/// On Windows, windows drawn without the system frame still get the system's rounded corners
/// and drop shadow.
/// </summary>
internal static class WinBorderlessWindows
{
    private static bool _registered;

    internal static void Register()
    {
        if (!OperatingSystem.IsWindows() || _registered)
            return;

        // Set before the handler is added, so a repeated Register call adds no second handler.
        _registered = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // Windows with the full system frame and no client-area extension are left as they
            // are.
            if (window.WindowDecorations == WindowDecorations.Full && !window.ExtendClientAreaToDecorationsHint)
                return;
            // A window without a native handle, or with a zero one, is skipped.
            if (window.TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == IntPtr.Zero)
                return;

            WinDwm.SetAttribute(hwnd, WinDwm.DWMWA_WINDOW_CORNER_PREFERENCE, WinDwm.DWMWCP_ROUND);
            var margins = new WinDwm.MARGINS { Left = 1, Right = 1, Top = 1, Bottom = 1 };
            WinDwm.DwmExtendFrameIntoClientArea(hwnd, ref margins);
        });
    }
}
