// Stand-in for SharpHook's global hook (an OS keyboard hook, not served here): it runs until it is
// disposed and raises no events of its own; keys pressed while the terminal has focus reach
// HotKeysManager through Avalonia's key events. Only the members HotKeysManager calls.
namespace SharpHook;

public enum GlobalHookType
{
    All,
    Keyboard,
    Mouse,
}

public sealed class TaskPoolGlobalHook : IDisposable
{
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskPoolGlobalHook(int parallelismLevel, GlobalHookType globalHookType, object? globalHookProvider, bool runAsyncOnBackgroundThread)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(parallelismLevel, 1);
        GlobalHookType = globalHookType;
    }

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;

    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    public GlobalHookType GlobalHookType { get; }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Runs the hook; the task ends when the hook is disposed.
    /// </summary>
    public Task RunAsync()
    {
        ObjectDisposedException.ThrowIf(_stopped.Task.IsCompleted, this);
        if (IsRunning)
            throw new InvalidOperationException("The global hook is already running.");

        IsRunning = true;
        return _stopped.Task;
    }

    public void Dispose()
    {
        IsRunning = false;
        KeyPressed = null;
        KeyReleased = null;
        _stopped.TrySetResult();
    }
}
