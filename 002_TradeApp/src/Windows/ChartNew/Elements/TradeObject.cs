/*
 * Mouse target on the plot area that stands for one trade. A mouse-down looks for the account
 * deals of the chart's symbol whose widened open-to-close window contains the trade's creation
 * time, then sets one of them as the view model's Deal. Hover, move, enter, leave and double-click
 * are not handled; down and up report handled. The cursors and the interaction flag are fixed
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using Braroro.Utils;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class TradeObject : IMouseInteractionObject
{
    /// <summary>
    /// Only Down is advertised, matching the one handler that does real work.
    /// </summary>
    private readonly IMouseInteractionObject.HandledActions _supportActions = IMouseInteractionObject.HandledActions.Down;
    private readonly Cursor _hoveredCursor = Cursor.Default;
    private readonly Cursor _interactionCursor = Cursor.Default;
    private readonly bool _inInteraction = false;
    
    private Trade? _trade;

    private PlotArea _plotArea;

    public TradeObject(PlotArea plotArea)
    {
        _plotArea = plotArea;
    }

    public IMouseInteractionObject? ParentElement => _plotArea;

    public IMouseInteractionObject.HandledActions SupportsActions => _supportActions;

    public Cursor HoveredCursor => _hoveredCursor;

    public Cursor InteractionCursor => _interactionCursor;

    public bool InInteraction => _inInteraction;

    public Trade? Trade
    {
        get => _trade;
        set => _trade = value;
    }

    public IMouseInteractionObject? OnMouseHover(Avalonia.Point cursorLocation)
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
        TradeApp.ViewModels.Docking.Documents.ChartViewModelNew? viewModel = _plotArea.Chart.ViewModel;
        Trade? trade = Trade;

        // Missing inputs still return true, so the click is consumed without touching Deal.
        if (viewModel is null || trade is null)
        {
            return true;
        }

        var symbol = viewModel.Symbol;
        var connection = viewModel.ActiveConnection;

        if (symbol is null || connection is null)
        {
            return true;
        }

        var userConnection = connection.GetUserConnection(symbol.Type);
        // A null user connection also fails this check, so a click while not connected does
        // nothing.
        if (userConnection?.Status != Braroro.Enums.ConnectionStatus.Connected)
        {
            return true;
        }

        // Without an account the list is empty and the switch below clears Deal.
        var deals = connection.Account?.GetDeals() ?? new List<Deal>();
        var filteredDeals = new List<Deal>(deals.Count);
        var tradeTime = DateTimeUtility.ConvertToMilliseconds(trade.CreateTime);
        foreach (var t in deals)
        {
            if (!t.Symbol.Equals(symbol)) continue;

            // Rounding step in milliseconds: whole seconds for GateIo, tenths of a second
            // otherwise.
            int tf = symbol.Exchange == Braroro.Enums.ExchangeType.GateIo ? 1000 : 100;

            // Open is floored to the step and close is floored then pushed one step later, e.g.
            // step 1000, open 12345 -> 12000, close 15678 -> 16000.
            long? start = DateTimeUtility.ConvertToMilliseconds(t.OpenTime) / tf * tf;
            long? end = DateTimeUtility.ConvertToMilliseconds(t.CloseTime) / tf * tf + tf;

            if (tradeTime >= start && tradeTime <= end)
            {
                filteredDeals.Add(t);
            }
        }

        // No match clears the current deal; a single match is taken directly.
        switch (filteredDeals.Count)
        {
            case 0:
                viewModel.Deal = null;
                return true;
            case 1:
                viewModel.Deal = filteredDeals[0];
                return true;
        }

        // When several windows overlap, the deal that opened earliest is chosen.
        Deal? dealToOpen = filteredDeals.MinBy(deal => deal.OpenTime);

        if (dealToOpen is not null)
        {
            viewModel.Deal = dealToOpen;
        }

        return true;
    }

    /// <summary>
    /// Release is reported as handled even though nothing happens on it.
    /// </summary>
    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return true;
    }

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }
}
