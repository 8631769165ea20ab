/*
 * Runs a pointer-driven drag of a Symbol from an owner control onto other docked windows.
 * StartDragging stores the symbol and attaches pointer-move and release handlers to the owner's
 * top-level Window. Early moves only record a start point; once the pointer has travelled 10
 * pixels, a floating DragDropSymbolWindow is shown and follows it. Each move also hit-tests the
 * docking host windows to remember a drop target in _lastVisual and to set the cursor. On release
 * the handlers are detached, the floating window is closed, and the symbol is handed to the
 * target's view model if that target's condition holds.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Converters.XAML;
using TradeApp.Controls.Tables.Watchlist;
using TradeApp.Windows.Chart;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.DOM;
using TradeApp.Windows.Tables.Notifications;
using TradeApp.Windows.Tables.Watchlist;
using TradeApp.Windows.TradeTape;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Controls;

internal sealed class SymbolDragDropProcessor(Control owner)
{
    /// <summary>
    /// Static, so one cursor image is loaded and shared by every instance, with its hotspot at the
    /// image's top-left corner.
    /// </summary>
    private static readonly Cursor _dragCursor = new(BitmapAssetValueConverter.LoadFromAsset(
        $"avares://{Program.DefaultAppName}/Assets/Cursors/osx_drag_hand.png"), PixelPoint.Origin);

    private readonly Control _owner = owner;
    
    /// <summary>
    /// Drop target found by the latest move; it is reset to null before every hit test, so only a
    /// target under the pointer on the last move receives the drop.
    /// </summary>
    private Visual? _lastVisual;
    /// <summary>
    /// Screen point where the pointer was first seen after StartDragging; it stays fixed until the
    /// threshold is passed, so small moves add up.
    /// </summary>
    private PixelPoint? _startPoint;
    /// <summary>
    /// Set to false on subscribe and true on unsubscribe; OnPointerMoved ignores events while it is
    /// true.
    /// </summary>
    private bool _handlersSubscribed;
    private DragDropSymbolWindow? _dragDropWindow;

    private Symbol? _draggableSymbol;
    private bool _isStratDragging;
    internal bool IsStratDragging
    {
        get => _isStratDragging;
        private set => _isStratDragging = value;
    }

    /// <summary>
    /// Nothing visible happens here; the drag starts only after later pointer moves pass the
    /// distance threshold.
    /// </summary>
    internal void StartDragging(Symbol draggableSymbol)
    {
        _draggableSymbol = draggableSymbol;
        SubscribeHandlers();
    }

    private void SubscribeHandlers()
    {
        _handlersSubscribed = false;
        // Without a Window as top level no handlers are attached, so the drag never starts.
        if (TopLevel.GetTopLevel(_owner) is not Window window) return;
        // Tunnel routing with handledEventsToo set to true lets the window see moves and releases
        // before its children, even when a child marks them handled.
        window.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Direct | RoutingStrategies.Tunnel, true);
    }

    private void UnsubscribeHandlers()
    {
        _handlersSubscribed = true;
        if (TopLevel.GetTopLevel(_owner) is not Window window) return;
        window.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        window.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs a)
    {
        if (_handlersSubscribed) return;

        // Positions are measured against the active main window and converted to screen pixels, so
        // they can be compared across separate windows.
        var mainWindow = ProgramCore.DockingManager.ActiveWindow?.MainWindow;
        if (mainWindow == null) return;
        var point = a.GetCurrentPoint(mainWindow);
        var relativePos = new Point(point.Position.X, point.Position.Y);

        var windowPoint = mainWindow.PointToScreen(relativePos);
        
        if (!IsStratDragging)
        {
            // The first move after StartDragging only records the origin.
            if (_startPoint == null || _draggableSymbol == null)
            {
                _startPoint = windowPoint;
                return;
            }

            // Example: start (100,100) and pointer (106,108) give dx 6, dy 8 and distance 10,
            // which is not below 10, so dragging begins; (103,104) gives 5 and returns with the
            // origin unchanged.
            var dx = windowPoint.X - _startPoint.Value.X;
            var dy = windowPoint.Y - _startPoint.Value.Y;
            var dist = Math.Sqrt((dx * dx) + (dy * dy));
            if (_startPoint == null || dist < 10) 
                return;

            IsStratDragging = true;
            // ShowActivated false keeps focus on the current window while the floating preview is
            // shown.
            _dragDropWindow = new DragDropSymbolWindow(_draggableSymbol)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowActivated = false
            };
            _dragDropWindow.Show();
        }
        else
        {
            const int cursorOffset = 10;
            // The preview sits 10 pixels right of and below the pointer, e.g. (500,300) becomes
            // (510,310); the hit test below also uses this shifted point.
            windowPoint = new PixelPoint(windowPoint.X + cursorOffset, windowPoint.Y + cursorOffset);
            _dragDropWindow!.Position = windowPoint;
        }
        
        _startPoint = windowPoint;

        var windows = ProgramCore.DockingManager.GetFactory().HostWindows.OfType<Window>().ToArray();
        Window.SortWindowsByZOrder(windows);

        #region PointChecks

        _lastVisual = null;
        // Walks the z-order-sorted host windows from the last entry backwards; the first window
        // with an accepted visual or containing the point ends the search, and if none does, the
        // cursor is left as it was.
        for (int i = windows.Length - 1; i >= 0; --i)
        {
            var window = windows[i];
            var relPoint = window.PointToClient(windowPoint);
            // The filter accepts ten window types, but only five become drop targets below;
            // Alerts, Listings, Positions, Deals and Orders windows fall through to the default
            // cursor.
            var target = window.GetVisualAt(relPoint , v => 
                v.FindDescendantOfType<DOMWindow>(false) != null
                || v.FindDescendantOfType<WatchlistTable>(false) != null
                || v.FindDescendantOfType<ChartWindow>(false) != null
                || v.FindDescendantOfType<ChartWindowNew>(false) != null
                || v.FindDescendantOfType<AlertsWindow>(false) != null
                || v.FindDescendantOfType<ListingsWindow>(false) != null
                || v.FindDescendantOfType<PositionsWindow>(false) != null
                || v.FindDescendantOfType<DealsWindow>(false) != null
                || v.FindDescendantOfType<OrdersWindow>(false) != null
                || v.FindDescendantOfType<TradeApp.Windows.TradeTape.TradeTapeWindow>(false) != null);

            if (target != null)
            {
                var domWindow = target.FindDescendantOfType<DOMWindow>(false);
                if (domWindow != null)
                {
                    if (domWindow != _lastVisual)
                    {
                        _lastVisual = domWindow;
                        ProgramCore.DockingManager.UpdateCursor(_dragCursor);  
                    }
                    return;
                }
                
                var watchlistTable = target.FindDescendantOfType<WatchlistTable>(false);
                if (watchlistTable != null)
                {
                    // The source watchlist is not recorded as a target, but the method still
                    // returns, so the search stops here.
                    if (watchlistTable != _lastVisual && watchlistTable != _owner)
                    {
                        _lastVisual = watchlistTable;
                        ProgramCore.DockingManager.UpdateCursor(_dragCursor);  
                    }
                    return;
                }

                var chartLight = target.FindDescendantOfType<ChartWindow>(false);
                if (chartLight != null)
                {
                    if (chartLight != _lastVisual)
                    {
                        _lastVisual = chartLight;
                        ProgramCore.DockingManager.UpdateCursor(_dragCursor);  
                    }
                    return;
                }

                var chartHeavy = target.FindDescendantOfType<ChartWindowNew>(false);
                if (chartHeavy != null)
                {
                    if (chartHeavy != _lastVisual)
                    {
                        _lastVisual = chartHeavy;
                        ProgramCore.DockingManager.UpdateCursor(_dragCursor);  
                    }
                    return;
                }

                var tradeTape = target.FindDescendantOfType<TradeTapeWindow>(false);
                if (tradeTape != null)
                {
                    if (tradeTape != _lastVisual)
                    {
                        _lastVisual = tradeTape;
                        ProgramCore.DockingManager.UpdateCursor(_dragCursor);  
                    }
                    return;
                }
    
                ProgramCore.DockingManager.UpdateCursor(Cursor.Default);
                return;
            }

            // A visible window under the point with no accepted visual hides the windows beneath
            // it, so the search stops with the default cursor.
            if (window.IsVisible && new Rect(window.ClientSize).Contains(relPoint))
            {
                ProgramCore.DockingManager.UpdateCursor(Cursor.Default);
                return;
            }
        }
        
        #endregion PointChecks
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs a)
    {
        // Detaching first means no further move can change the target.
        UnsubscribeHandlers();
        // Cleared so the next StartDragging records a fresh origin; a release before the threshold
        // ends here, with only this point reset.
        _startPoint = null;
        
        if (IsStratDragging)
        {
            IsStratDragging = false;
            
            ProgramCore.DockingManager.UpdateCursor(Cursor.Default);
            
            // Closing is posted to the UI dispatcher, so it runs after this release handler
            // returns.
            Dispatcher.UIThread.Post(CloseDropDragWindow);
            
            // Each target has its own condition: DOM accepts any symbol, both chart types need the
            // symbol owner's connection to be Connected, and the watchlist and trade tape need the
            // symbol's status to be Trading.
            if (_lastVisual is { } targetVisual && _draggableSymbol is { } sym)
            {
                if (targetVisual is DOMWindow domWindow &&
                    domWindow as DOMWindow is { } domW)
                    {
                        // DOM receives the default user connection of the symbol's exchange,
                        // looked up in ExchangeStorage; the other targets receive a null
                        // connection.
                        var userConn = _draggableSymbol == null
                            ? null
                            : TradingCore.ExchangeStorage[_draggableSymbol.Exchange].DefaultExchangeUserConnection;
                        domW.ViewModel?.UpdateSymbol(new SelectedSymbolArgs(userConn, _draggableSymbol!));
                    }
                else if (targetVisual is ChartWindow chartLight &&
                         chartLight as ChartWindow is { } chart &&
                         sym.Owner.Status == ConnectionStatus.Connected)
                    {
                        chart.ViewModel?.UpdateSymbol(new SelectedSymbolArgs(null, _draggableSymbol!));
                    }
                else if (targetVisual is ChartWindowNew chartHeavy &&
                         chartHeavy as ChartWindowNew is { } chartN &&
                         sym.Owner.Status == ConnectionStatus.Connected)
                    {
                        chartN.ViewModel?.UpdateSymbol(new SelectedSymbolArgs(null, _draggableSymbol!));
                    }
                else if (targetVisual is WatchlistTable watchlistTable &&
                         watchlistTable as WatchlistTable is { } watchlist &&
                         sym.Status == TradeStatus.Trading)
                    {
                        watchlist.ViewModel?.AddSymbol(_draggableSymbol!);
                    }
                else if (targetVisual is TradeTapeWindow tradeTape &&
                         tradeTape as TradeTapeWindow is { } tape &&
                         sym.Status == TradeStatus.Trading)
                    {
                        tape.ViewModel?.UpdateSymbol(new SelectedSymbolArgs(null, _draggableSymbol!));
                    }
            }
            
            // Clearing the target and symbol leaves the processor ready for the next
            // StartDragging.
            _lastVisual = null;
            _draggableSymbol = null;
        }
    }
    
    /// <summary>
    /// Posted only after a drag started, so the preview window has been created.
    /// </summary>
    private void CloseDropDragWindow() => _dragDropWindow!.Close();
}
