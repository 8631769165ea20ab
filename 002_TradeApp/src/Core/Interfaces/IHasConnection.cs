/*
 * Holds a settable active exchange user connection.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Core.Interfaces
{
    internal interface IHasConnection
    {
        IExchangeUserConnection ActiveConnection { get; set; }
    }
}
