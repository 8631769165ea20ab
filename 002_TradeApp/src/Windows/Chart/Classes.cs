/*
 * Holds one price bar's time, open, high, low, close, volume and closed flag, and a CefGlue drag
 * handler that accepts every drag entering the browser.
 */
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace TradeApp.Windows.Chart
{
    public struct BarItem
    {
        public long time;
        public decimal open, high, low, close;
        public decimal volume;
        public bool IsClosed{get;set;}
    }

    internal sealed class CefDragHandler : DragHandler
    {
        protected override bool OnDragEnter(CefBrowser browser, CefDragData dragData, CefDragOperationsMask mask)
        {
            return true;
        }

        protected override void OnDraggableRegionsChanged(CefBrowser browser, CefFrame frame, CefDraggableRegion[] regions)
        {
        }
    }
}
