// Stand-in for the engine's Avalonia browser control (Xilium.CefGlue.Avalonia). The engine, a
// renderer, is not rebuilt: this control shows an empty area, keeps the page address, the objects
// registered for scripts and the scripts sent to the page (no script runs), and, once the engine is
// started (CefRuntime.Initialize), makes its browser when first attached to a window: it calls the
// life-span handler and raises Initialized then, and the life-span handler again when closed (Dispose).
using Avalonia.Controls;
using Avalonia.Media;
using Xilium.CefGlue.Common.Events;
using Xilium.CefGlue.Common.Handlers;

namespace Xilium.CefGlue.Avalonia;

public sealed class BrowserSettings
{
    public CefColor BackgroundColor { get; set; }
}

public class AvaloniaCefBrowser : Control, IDisposable
{
    private readonly Dictionary<string, (object Target, Func<Func<object>, Task<object>>? Dispatcher)> _javascriptObjects = new();
    private readonly List<string> _executedScripts = new();
    private string _address = string.Empty;
    private CefBrowser? _browser;
    private bool _disposed;

    public AvaloniaCefBrowser()
    {
        AttachedToVisualTree += (_, _) => CreateBrowser();
    }

    public BrowserSettings Settings { get; } = new();

    public DragHandler? DragHandler { get; set; }

    public LifeSpanHandler? LifeSpanHandler { get; set; }

    public string Address
    {
        get => _address;
        set
        {
            _address = value ?? string.Empty;
            if (_browser != null)
                _browser.MainFrame.Url = _address;
        }
    }

    public bool IsBrowserInitialized => _browser != null;

    /// <summary>The control counts as initialized once its browser is made (Initialized is raised then).</summary>
    public new bool IsInitialized => _browser != null;

    public bool IsDeveloperToolsOpen { get; private set; }

    /// <summary>The scripts sent to the page, oldest first.</summary>
    public IReadOnlyList<string> ExecutedScripts => _executedScripts;

    /// <summary>The objects registered for the page's scripts, by name.</summary>
    public IReadOnlyDictionary<string, object> JavascriptObjects => _javascriptObjects.ToDictionary(x => x.Key, x => x.Value.Target);

    public event EventHandler<ConsoleMessageEventArgs>? ConsoleMessage;

    public event EventHandler<JavascriptUncaughtExceptionEventArgs>? JavascriptUncaughException;

    public event EventHandler<AsyncUnhandledExceptionEventArgs>? UnhandledException;

    /// <summary>Raised once the control's browser is made.</summary>
    public new event EventHandler? Initialized;

    public void ExecuteJavaScript(string code)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _executedScripts.Add(code);
    }

    /// <summary>Sends the script to the page; with no page to run it, its result is the default value.</summary>
    public Task<T> EvaluateJavaScript<T>(string code)
    {
        ExecuteJavaScript(code);
        return Task.FromResult(default(T)!);
    }

    public void RegisterJavascriptObject(object targetObject, string name, Func<Func<object>, Task<object>>? methodHandler = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _javascriptObjects[name] = (targetObject, methodHandler);
    }

    public void ShowDeveloperTools() => IsDeveloperToolsOpen = true;

    public void CloseDeveloperTools() => IsDeveloperToolsOpen = false;

    public override void Render(DrawingContext context)
    {
        var c = Settings.BackgroundColor;
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)), new global::Avalonia.Rect(Bounds.Size));
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_browser != null)
            LifeSpanHandler?.BeforeClose(_browser);
        _browser = null;
        GC.SuppressFinalize(this);
    }

    private void CreateBrowser()
    {
        if (_browser != null || _disposed || !CefRuntime.IsInitialized)
            return;
        _browser = new CefBrowser();
        _browser.MainFrame.Url = _address;
        LifeSpanHandler?.AfterCreated(_browser);
        Initialized?.Invoke(this, EventArgs.Empty);
    }
}
