/*
 * Event data reporting how a collection of exchange user connections changed, with the affected
 * connection as Sender; both values are fixed at construction.
 */
using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class UserConnectionsUpdatedEventArgs : EventArgs
{
    public UserConnectionsUpdatedEventArgs(CollectionChangesType changingType, IExchangeUserConnection sender)
    {
        ChangingType = changingType;
        Sender = sender;
    }

    public CollectionChangesType ChangingType { get; }
    public IExchangeUserConnection Sender { get; }
}
