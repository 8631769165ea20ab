/*
 * Immutable message naming a symbol and a user connection, both set through the constructor. Being
 * a record, it compares by value.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Messages;

internal sealed record RiskTiersLoadedMessage
{
    public RiskTiersLoadedMessage(Symbol symbol, IExchangeUserConnection userConnection)
    {
        Symbol = symbol;
        UserConnection = userConnection;
    }

    public Symbol Symbol { get; init; }

    public IExchangeUserConnection UserConnection { get; init; }
}
