using System.Runtime.InteropServices;

namespace TradeApp.Core.Utils.Native.Win;

/// <summary>
/// A Windows low-level keyboard hook (WH_KEYBOARD_LL) held for the session: ProgramCore sets it on
/// Windows once the services start and releases it at shutdown. Every key event is passed on
/// unchanged; the code holds no handler of its own for it.
/// </summary>
internal sealed class WinLowLevelKeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    // Kept in a field so the collector does not free the delegate the system calls.
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook;

    internal WinLowLevelKeyboardHook()
    {
        _proc = HookCallback;
        if (OperatingSystem.IsWindows())
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        => CallNextHookEx(_hook, nCode, wParam, lParam);

    public void Dispose()
    {
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
