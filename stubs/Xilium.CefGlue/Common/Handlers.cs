// Stand-in for the engine's handler bases (Xilium.CefGlue.Common.Handlers): the browser control
// calls them at the points of its life the engine would.
namespace Xilium.CefGlue.Common.Handlers;

public abstract class LifeSpanHandler
{
    internal void AfterCreated(CefBrowser browser) => OnAfterCreated(browser);

    internal void BeforeClose(CefBrowser browser) => OnBeforeClose(browser);

    protected virtual void OnAfterCreated(CefBrowser browser)
    {
    }

    protected virtual void OnBeforeClose(CefBrowser browser)
    {
    }
}

public abstract class DragHandler
{
    /// <summary>True cancels the drag.</summary>
    protected virtual bool OnDragEnter(CefBrowser browser, CefDragData dragData, CefDragOperationsMask mask) => false;

    protected virtual void OnDraggableRegionsChanged(CefBrowser browser, CefFrame frame, CefDraggableRegion[] regions)
    {
    }
}
