using TradeApp.Models.TradingSystem;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>The tick loop's handling of one trade, and the order book's resubscribe after a scale change.</summary>
internal sealed partial class DomViewModel
{
    /// <summary>
    /// One trade of this DOM's symbol: its markers and clusters are updated, then it is drawn in
    /// the deals feed (aggregated or on its own, as the deals settings say).
    /// </summary>
    private void Process_tick(Tick tick)
    {
        UpdateTick(tick);
        OnTickReceived(tick);
    }

    /// <summary>Where the exchange groups the book by the scale, a new scale needs the book resubscribed.</summary>
    private void ResubscribeOrderBookSymbols()
    {
        var symbol = Symbol;
        if (symbol != null)
            _ = symbol.Owner.ResubscribeOrderBookAsync(symbol);
    }
}
