/*
 * Record asking to set leverage for a symbol on one exchange connection; all three values stay
 * mutable.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed record SetLeverageMessage
{
    public SetLeverageMessage(Guid exchangeConnectionID, Symbol symbol, object leverage)
    {
        ExchangeConnectionID = exchangeConnectionID;
        Symbol = symbol;
        Leverage = leverage;
    }

    public Symbol Symbol { get; set; }

    /// <summary>
    /// Held as object, so value types are boxed.
    /// </summary>
    public object Leverage { get; set; }

    public Guid ExchangeConnectionID { get; set; }
}
