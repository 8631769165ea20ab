/*
 * Immutable message carrying a symbol, the user connection it belongs to and the current leverage,
 * all set through the constructor. Being a record, it compares by value.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Messages;

internal sealed record LeverageChangedMessage
{
    public LeverageChangedMessage(Symbol symbol, IExchangeUserConnection userConnection, decimal leverage)
    {
        Symbol = symbol;
        UserConnection = userConnection;
        CurrentLeverage = leverage;
    }

    public Symbol Symbol { get; init; }

    public IExchangeUserConnection UserConnection { get; init; }

    public decimal CurrentLeverage { get; init; }
}
