using Avalonia.Controls;
using Avalonia.Threading;

namespace TradeApp.Core.Utils.Native.Win;

/// <summary>
/// On Windows a new window is cloaked (kept off screen by the compositor) until it has drawn its
/// first frame, so it does not show an empty white frame while it opens.
/// </summary>
internal static class WinWindowCloaking
{
    private static bool _registered;

    internal static void Register()
    {
        if (!OperatingSystem.IsWindows() || _registered)
            return;

        _registered = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            if (window.TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == IntPtr.Zero)
                return;

            WinDwm.SetAttribute(hwnd, WinDwm.DWMWA_CLOAK, 1);
            window.RequestAnimationFrame(_ =>
                Dispatcher.UIThread.Post(() => WinDwm.SetAttribute(hwnd, WinDwm.DWMWA_CLOAK, 0), DispatcherPriority.Render));
        });
    }
}
