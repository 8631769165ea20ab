// Stand-in for SharpHook's keyboard event arguments (see TaskPoolGlobalHook.cs).
using SharpHook.Native;

namespace SharpHook;

public sealed class KeyboardHookEventArgs(KeyboardEventData data) : EventArgs
{
    public KeyboardEventData Data { get; } = data;

    public bool SuppressEvent { get; set; }
}
