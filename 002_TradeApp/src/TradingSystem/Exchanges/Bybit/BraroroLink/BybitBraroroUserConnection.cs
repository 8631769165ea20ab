/*
 * Bybit user connection variant that flags itself as Braroro-linked and builds Braroro-specific
 * spot and futures sub-connections, each given this instance as its owner.
 */
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.BraroroLink;
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;

internal sealed class BybitBraroroUserConnection : BybitUserConnection
{
    public BybitBraroroUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        : base(settings, handler)
    {
        // Assigned after the base constructor has finished, so code running inside that
        // constructor still sees the flag unset.
        IsBraroro = true;
    }

    public static BybitBraroroUserConnection CreateEmpty()
    {
        // The nested initializer sets AutoConnect on the settings object already held, rather than
        // assigning a new one.
        return new BybitBraroroUserConnection(BybitBraroroUserConnectionSettings.CreateEmpty())
        {
            Settings = { AutoConnect = true }
        };
    }

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        // Replaces any earlier dictionary wholesale; capacity 2 matches the two symbol types
        // added.
        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>(2)
        {
            { SymbolType.Spot, new BybitBraroroSpotUserConnection(this, handler) },
            { SymbolType.Future, new BybitBraroroFuturesUserConnection(this, handler) }
        };
    }
}
