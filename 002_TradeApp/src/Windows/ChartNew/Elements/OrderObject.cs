/*
 * Acts as a hit target for an order shown on the plot and reacts only to a mouse press, which
 * cancels the orders tied to it. OnMouseDown needs a chart, a symbol and a connected user
 * connection for the symbol's type. For each related order it raises a cancel notification and
 * sends an InputCancelOrder through the bus to the trading system. The other mouse handlers do
 * nothing and return false, or null for hover.
 */
using Avalonia;
using Avalonia.Input;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class OrderObject : IMouseInteractionObject
{
    private PlotArea _plotArea;
    private readonly IMouseInteractionObject.HandledActions supports;
    private readonly Cursor _hoveredCursor;
    private readonly Cursor _interactionCursor;
    private readonly bool _interactionState = false;
    /// <summary>
    /// Set by the owner through Order; while it is null, a press still returns true but cancels
    /// nothing.
    /// </summary>
    private PlotArea.VisualOrder order;
    public OrderObject(PlotArea plotArea)
    {
        _plotArea = plotArea;
    }

    public IMouseInteractionObject ParentElement => _plotArea;
    public IMouseInteractionObject.HandledActions SupportsActions => supports;
    public Cursor HoveredCursor => _hoveredCursor;
    public Cursor InteractionCursor => _interactionCursor;
    public bool InInteraction => _interactionState;
    
    internal PlotArea.VisualOrder Order { get => order; set => order = value; }

    /// <summary>
    /// Returns null, so hovering never makes this object the hovered one.
    /// </summary>
    public IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        return null;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        var chart = _plotArea.Chart.ViewModel;
        if (chart == null)
            return false;

        var symbol = chart.Symbol;
        if (symbol == null)
            return false;

        // No cancel is sent unless the user connection for this symbol type reports Connected.
        var userConn = chart.ActiveConnection?.GetUserConnection(symbol.Type);
        if (userConn == null || userConn.Status != Braroro.Enums.ConnectionStatus.Connected)
            return false;
        
        if (Order != null)
        {
            // Each related order gets a cancel notification first, then a cancel message to the
            // trading system tagged with the chart's id.
            foreach (var model in Order.RelatedOrders)
            {
                ProgramCore.NotificationProvider.TriggerCancelOrderNotification(model);
                ProgramCore.BusService.SendMessage(
                    chart,
                    TradingCore.TradingSystem,
                    new InputCancelOrder(model) { SourceID = chart.Id }
                );
            }
        }
        
        return true;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }
    
}
