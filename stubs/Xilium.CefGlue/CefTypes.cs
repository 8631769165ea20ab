// Stand-in for the browser engine's own types (Xilium.CefGlue; a renderer, not rebuilt here).
// Only the types and members the terminal names.
namespace Xilium.CefGlue;

/// <summary>The engine's process-wide state: started by the program (Initialize), ended by Shutdown.</summary>
public static class CefRuntime
{
    private static int _started;

    public static bool IsInitialized => Volatile.Read(ref _started) == 1;

    public static void Initialize() => Interlocked.Exchange(ref _started, 1);

    public static void Shutdown() => Interlocked.Exchange(ref _started, 0);
}

/// <summary>One browser instance; the identifier is unique in the process.</summary>
public sealed class CefBrowser
{
    private static int _lastIdentifier;

    internal CefBrowser()
    {
        Identifier = Interlocked.Increment(ref _lastIdentifier);
        MainFrame = new CefFrame(this);
    }

    public int Identifier { get; }

    public CefFrame MainFrame { get; }
}

public sealed class CefFrame
{
    internal CefFrame(CefBrowser browser) => Browser = browser;

    public CefBrowser Browser { get; }

    public string Url { get; internal set; } = string.Empty;
}

public sealed class CefDragData
{
}

[Flags]
public enum CefDragOperationsMask : uint
{
    None = 0,
    Copy = 1,
    Link = 2,
    Generic = 4,
    Private = 8,
    Move = 16,
    Delete = 32,
    Every = uint.MaxValue,
}

public readonly record struct CefRectangle(int X, int Y, int Width, int Height);

public readonly record struct CefDraggableRegion(CefRectangle Bounds, bool Draggable);

public readonly record struct CefColor(byte A, byte R, byte G, byte B);
